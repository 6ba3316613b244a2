namespace PyEditor.Core.Python;

/// <summary>
/// The environment every Python child process starts from. Values are merged over the editor's own
/// environment by <see cref="Processes.ProcessCommand"/>, where null removes a variable.
/// </summary>
public static class PythonLaunch
{
    /// <summary>
    /// With a project, its source folder (or else its root) becomes PYTHONPATH so project imports
    /// resolve as they do when the user runs the code; with no arguments no project path is added,
    /// which is what adapters and probes need. The result is a fresh dictionary callers may extend.
    /// </summary>
    public static Dictionary<string, string?> BaseEnvironment(string? projectRoot = null, string? sourcePath = null) => new()
    {
        // A PYTHONPATH or PYTHONHOME inherited from the editor's own environment would mix another
        // installation's modules into the project's interpreter.
        ["PYTHONPATH"] = sourcePath ?? projectRoot,
        ["PYTHONHOME"] = null,
        // Output is read back as UTF-8 whatever the console code page is.
        ["PYTHONIOENCODING"] = "utf-8",
        ["PYTHONUTF8"] = "1",
    };
}
