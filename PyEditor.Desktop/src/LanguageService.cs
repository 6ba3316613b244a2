using System.Text.Json;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using PyEditor.Core.Tools;

namespace PyEditor.Desktop;

/// <summary>One file a rename rewrote, and how many places in it.</summary>
public sealed record LanguageFileChange(string FilePath, int EditCount);

/// <summary>
/// The answer to one language request. Ok is false when the request could not be answered; Stderr
/// then says why.
/// </summary>
public sealed record LanguageFeatureResult(bool Ok, string Stderr)
{
    public IReadOnlyList<LanguageLocation> Definitions { get; init; } = [];
    public IReadOnlyList<LanguageLocation> References { get; init; } = [];
    public IReadOnlyList<LanguageCompletion> Completions { get; init; } = [];
    public string? Hover { get; init; }
    public IReadOnlyList<LanguageFileChange> ChangedFiles { get; init; } = [];
}

/// <summary>
/// Completion, hover, definition and references come from the bundled Pyright language server
/// through lsp-request.js; rename comes from rope through rope-refactor.py, because it rewrites
/// files across the project. Each request runs its own short-lived process, so no server state can
/// go stale between requests.
/// </summary>
public sealed class LanguageService(BundledToolchain toolchain)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record ServerAnswer(
        List<Location>? Definitions, List<Location>? References, List<LanguageCompletion>? Completions, string? Hover);

    private sealed record Location(string FilePath, int Line, int Column);

    private sealed record RenameAnswer(List<LanguageFileChange> ChangedFiles);

    public bool IsAvailable => toolchain.LanguageServerAvailable;

    public async Task<LanguageFeatureResult> RequestAsync(string feature, string root, string path, string content, int line, int column,
        string? newName = null, string? executable = null, bool usesBundledRuntime = false)
    {
        var request = LanguageServerClient.BuildRequest(toolchain, feature, root, path, content, line, column, newName, executable, usesBundledRuntime);
        ProcessCommand command;
        if (feature == "rename")
        {
            if (toolchain.RopeRefactorScript is not { } rope || executable is null || string.IsNullOrWhiteSpace(newName))
            {
                return new(false, AppText.T("Rename needs a Python interpreter, a new name and the bundled rope script."));
            }
            // Like every Python child, rope starts from the base environment, so its errors come back as UTF-8.
            var environment = PythonLaunch.BaseEnvironment();
            // The bundled runtime finds rope among the modules that ship with the app.
            if (usesBundledRuntime && toolchain.PythonPath is { } bundled)
            {
                environment["PYTHONPATH"] = bundled;
            }
            command = new ProcessCommand(executable, [rope]) { Environment = environment };
        }
        else
        {
            if (toolchain.Node is not { } node || toolchain.LspRequestScript is not { } script || !IsAvailable)
            {
                return new(false, AppText.T("The bundled Pyright language server is not installed."));
            }
            command = new ProcessCommand(node, [script]);
        }
        var result = await ProcessRunner.RunAsync(
            command with { WorkingDirectory = root, StandardInput = JsonSerializer.Serialize(request) },
            TimeSpan.FromSeconds(90));
        if (!result.Succeeded)
        {
            return new(false, result.TimedOut ? AppText.T("The language request timed out.") : result.StandardError);
        }
        try
        {
            if (feature == "rename")
            {
                var renamed = JsonSerializer.Deserialize<RenameAnswer>(result.StandardOutput, Json);
                return new(true, result.StandardError) { ChangedFiles = renamed?.ChangedFiles ?? [] };
            }
            var answer = JsonSerializer.Deserialize<ServerAnswer>(result.StandardOutput, Json);
            return new(true, result.StandardError)
            {
                Definitions = Locations(answer?.Definitions, root),
                References = Locations(answer?.References, root),
                Completions = answer?.Completions ?? [],
                Hover = answer?.Hover
            };
        }
        catch (JsonException error)
        {
            return new(false, error.Message);
        }
    }

    /// <summary>A location outside the project, such as the standard library, keeps its full path as its relative one.</summary>
    private static IReadOnlyList<LanguageLocation> Locations(List<Location>? locations, string root) =>
        locations?.Select(l => new LanguageLocation(l.FilePath, ProjectPaths.Relative(l.FilePath, root) ?? l.FilePath, l.Line, l.Column)).ToList() ?? [];
}
