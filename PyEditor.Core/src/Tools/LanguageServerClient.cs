using PyEditor.Core.Projects;

namespace PyEditor.Core.Tools;

/// <summary>
/// Builds the request that the bundled lsp-request.js answers with the Pyright language server.
/// It is one place, so the editor's requests and the automation report of them send the same thing.
/// </summary>
public static class LanguageServerClient
{
    /// <summary>
    /// Line and column are 1-based, as the editor counts. The extra paths let Pyright resolve the
    /// project's src layout and, for the bundled runtime, the modules that ship with the app.
    /// </summary>
    public static Dictionary<string, object?> BuildRequest(BundledToolchain toolchain, string feature, string root, string path,
        string content, int line, int column, string? newName, string? python, bool usesBundledRuntime)
    {
        var extraPaths = new List<string>();
        if (ProjectDiscovery.SourcePath(root) is { } source)
            extraPaths.Add(source);
        if (usesBundledRuntime && toolchain.PythonPath is { } bundled)
            extraPaths.Add(bundled);
        return new()
        {
            ["feature"] = feature,
            ["server"] = toolchain.PyrightServer,
            ["root"] = root,
            ["path"] = path,
            ["content"] = content,
            ["line"] = line,
            ["column"] = column,
            ["newName"] = newName,
            ["python"] = python,
            ["extraPaths"] = extraPaths,
        };
    }
}
