using System.Text.Json.Serialization;
using PyEditor.Core.Debugging;
using PyEditor.Core.Python;
using PyEditor.Core.Tools;

namespace PyEditor.Core.Projects;

/// <summary>
/// This user's state of one project: what is open, where, breakpoints, interpreter choice, run
/// configurations and last task results. ProjectStore saves it outside the project folder, so it
/// never shows up in the project's version control; what a team shares goes to ProjectConfiguration.
/// </summary>
public sealed class ProjectWorkspaceState
{
    public List<string> OpenFiles { get; set; } = [];

    public string? SelectedFile { get; set; }

    /// <summary>
    /// Path-keyed maps are filled in place when read, so they keep ProjectPaths' comparer instead of
    /// the case-sensitive one a new dictionary would get.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> EditorViewStates { get; } = new(ProjectPaths.PathComparer);

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, List<BreakpointSpec>> Breakpoints { get; } = new(ProjectPaths.PathComparer);

    public List<string> PinnedFiles { get; set; } = [];

    /// <summary>The missing packages the user said no to; the prompt returns only when the set changes.</summary>
    public List<string> DismissedMissingDependencies { get; set; } = [];

    public InterpreterMode InterpreterMode { get; set; }

    public string? CustomInterpreterPath { get; set; }

    /// <summary>Relative to the project root, checked by ProjectPaths.ValidateRelative.</summary>
    public string EnvironmentDirectory { get; set; } = ".venv";

    public string? TerminalDirectory { get; set; }

    public bool LanguageServerEnabled { get; set; } = true;

    /// <summary>Starts with the built-in Current Editor entry, which the run box always offers.</summary>
    public List<RunConfiguration> RunConfigurations { get; set; } = [RunConfiguration.CurrentEditor];

    public string SelectedRunConfigurationId { get; set; } = RunConfiguration.CurrentEditorId;

    public Dictionary<string, ToolTaskRecord> TaskResults { get; set; } = [];

    /// <summary>
    /// Follows a renamed or moved file or folder: every stored path equal to or below oldPath is
    /// rewritten below newPath, so tabs, view states, breakpoints and pins stay with the file.
    /// </summary>
    public void RemapPaths(string oldPath, string newPath)
    {
        string Map(string path) => ProjectPaths.PathsEqual(path, oldPath) ? newPath
            : ProjectPaths.IsInside(path, oldPath) ? Path.Combine(newPath, ProjectPaths.Relative(path, oldPath)!) : path;

        OpenFiles = OpenFiles.Select(Map).ToList();
        PinnedFiles = PinnedFiles.Select(Map).ToList();
        if (SelectedFile is not null) SelectedFile = Map(SelectedFile);
        if (TerminalDirectory is not null) TerminalDirectory = Map(TerminalDirectory);
        Rekey(EditorViewStates, Map);
        Rekey(Breakpoints, Map);
    }

    static void Rekey<T>(Dictionary<string, T> map, Func<string, string> remap)
    {
        foreach (var (key, value) in map.ToList())
        {
            var moved = remap(key);
            if (moved == key) continue;
            map.Remove(key);
            map[moved] = value;
        }
    }
}
