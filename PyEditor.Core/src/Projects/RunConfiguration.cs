/*
 * Describes one way to run a script or module, with its working directory, arguments and
 * environment variables. Static helpers validate and generate names and build an entry for a
 * script. The built-in CurrentEditor entry is recognised only by its fixed Id, is skipped by both
 * name helpers, and is shown under a localized label.
 */
using PyEditor.Core.Localization;

namespace PyEditor.Core.Projects;

public sealed record RunConfiguration
{
    public const string CurrentEditorId = "current-editor";

    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? ScriptPath { get; init; }
    public string? ScriptRelativePath { get; init; }
    public string? ModuleName { get; init; }
    public string WorkingDirectoryPath { get; init; } = string.Empty;
    public List<string> Arguments { get; init; } = [];
    public Dictionary<string, string> EnvironmentVariables { get; init; } = new();
    /// <summary>
    /// Accepts 1 to 120 characters of dot-separated ASCII identifiers: pkg.main passes, but 1pkg
    /// and pkg..main fail. The \A and \z anchors reject a trailing newline.
    /// </summary>
    public static bool IsValidModuleName(string name) => name.Length is > 0 and <= 120 && System.Text.RegularExpressions.Regex.IsMatch(
        name,
        @"\A[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*\z");
    public bool IsCurrentEditor => Id == CurrentEditorId;

    /// <summary>
    /// Returns null when all names are valid, or else a localized message. The empty-name check
    /// runs first. Names are trimmed and compared ordinally, so " Run" and "Run" clash but "Run"
    /// and "run" do not.
    /// </summary>
    public static string? ValidateNames(IEnumerable<RunConfiguration> configurations)
    {
        var names = configurations.Where(c => !c.IsCurrentEditor).Select(c => c.Name.Trim()).ToList();
        if (names.Any(string.IsNullOrEmpty))
            return AppText.T("Every run configuration needs a name before saving.");
        return names.Distinct(StringComparer.Ordinal).Count() == names.Count
            ? null
            : AppText.T("Use a unique name for each run configuration before saving.");
    }

    /// <summary>
    /// Appends " 2", " 3" and so on to the trimmed proposal until it is unused. For example, if
    /// "Run" and "Run 2" exist, "Run" becomes "Run 3". A blank proposal starts from the localized
    /// default name.
    /// </summary>
    public static string UniqueName(string proposed, IEnumerable<RunConfiguration> configurations)
    {
        var used = configurations.Where(c => !c.IsCurrentEditor).Select(c => c.Name.Trim()).ToHashSet(StringComparer.Ordinal);
        var baseName = proposed.Trim();
        if (baseName.Length == 0)
            baseName = AppText.T("New Configuration");
        var candidate = baseName;
        for (var suffix = 2; used.Contains(candidate); suffix++)
            candidate = $"{baseName} {suffix}";
        return candidate;
    }

    public static RunConfiguration CurrentEditor { get; } = new()
    {
        Id = CurrentEditorId,
        Name = "Current Editor"
    };
    public string DisplayName => IsCurrentEditor ? AppText.T("Current Selected File") : Name;
    /// <summary>
    /// Prefers the module name, then the relative path, then the absolute path, then the display
    /// name.
    /// </summary>
    public string ScriptDisplayName => ModuleName is not null
        ? AppText.T("Module: ") + ModuleName
        : ScriptRelativePath ?? ScriptPath ?? DisplayName;
    /// <summary>
    /// Each call gets a new lowercase GUID id. The name is the file name without its extension, and
    /// the project root becomes the working directory.
    /// </summary>
    public static RunConfiguration ForScript(string scriptPath, string projectRoot) =>
        new()
        {
            Id = Guid.NewGuid().ToString("D").ToLowerInvariant(),
            Name = Path.GetFileNameWithoutExtension(scriptPath),
            ScriptPath = scriptPath,
            ScriptRelativePath = ProjectPaths.Relative(scriptPath, projectRoot),
            WorkingDirectoryPath = projectRoot
        };
}
