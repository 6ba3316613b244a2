namespace PyEditor.Core.Projects;

/// <summary>
/// Where the app keeps its own data, apart from any project: settings, logs, local history and the
/// default environment live under one data root, so a test or a portable copy can move them all at once.
/// </summary>
public sealed class AppPaths(string dataRoot)
{
    public string DataRoot { get; } = dataRoot;

    public string LogsDirectory => Path.Combine(DataRoot, "Logs");

    /// <summary>The shared environment used when a project has none of its own.</summary>
    public string DefaultEnvironmentDirectory => Path.Combine(DataRoot, "DefaultEnvironment");

    /// <summary>
    /// The editor page ships with the app, so it sits next to the program rather than under the data
    /// root, in Assets like the terminal page (TerminalLaunch.AssetsDirectory).
    /// </summary>
    public string AceDirectory => Path.Combine(AppContext.BaseDirectory, "Assets", "ace");

    /// <summary>Lessons, examples, guides and starter projects ship with the app, next to the program like the editor page.</summary>
    public string LearnDirectory => Path.Combine(AppContext.BaseDirectory, "Learn");
}
