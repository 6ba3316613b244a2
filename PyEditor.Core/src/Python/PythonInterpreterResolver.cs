using System.Text.RegularExpressions;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Projects;

namespace PyEditor.Core.Python;

/// <summary>
/// Finds the interpreter a project runs with: the bundled runtime (or the shared default environment
/// made from it), the project's own venv, or a custom executable. Nothing here starts Python except
/// <see cref="InstalledCandidatesAsync"/>, so resolving is cheap enough to repeat on every refresh.
/// </summary>
/// <param name="bundledPython">The runtime shipped with the app; null or a missing file means there is none.</param>
/// <param name="defaultEnvironmentDirectory">The shared environment bundled-Python projects install packages into.</param>
public sealed class PythonInterpreterResolver(string? bundledPython, string defaultEnvironmentDirectory)
{
    /// <summary>
    /// The python inside a venv folder, or null when the folder has none yet. Windows venvs keep it in
    /// Scripts, others in bin.
    /// </summary>
    public static string? VirtualEnvironmentPython(string? environmentDirectory)
    {
        if (string.IsNullOrWhiteSpace(environmentDirectory)) return null;
        var python = Path.Combine(environmentDirectory,
            OperatingSystem.IsWindows() ? "Scripts" : "bin", OperatingSystem.IsWindows() ? "python.exe" : "python");
        return File.Exists(python) ? python : null;
    }

    public string? BundledPython() => bundledPython is not null && File.Exists(bundledPython) ? bundledPython : null;

    /// <summary>
    /// The interpreter new environments are made from. It is the bundled runtime, so a project's
    /// .venv works the same on every machine the app is installed on.
    /// </summary>
    public string? BaseInterpreter() => BundledPython();

    public string? DefaultEnvironmentPython() => VirtualEnvironmentPython(defaultEnvironmentDirectory);

    public InterpreterResolution Resolve(ProjectStore project) =>
        Resolve(project.State.InterpreterMode, project.EnvironmentPath, project.State.CustomInterpreterPath);

    public InterpreterResolution Resolve(InterpreterMode mode, string environmentPath, string? customPath)
    {
        switch (mode)
        {
            case InterpreterMode.ProjectEnvironment:
                return VirtualEnvironmentPython(environmentPath) is { } venv
                    ? new(mode, venv, AppText.T("Project .venv"), false)
                    : new(mode, null, AppText.T("Project .venv"), false,
                        AppText.F($"The project environment {environmentPath} has no Python yet. Create it from the Packages panel."));
            case InterpreterMode.Custom:
                if (string.IsNullOrWhiteSpace(customPath))
                    return new(mode, null, AppText.T("Custom Python"), false,
                        AppText.T("No custom interpreter is set. Choose a python.exe in Project Settings."));
                return File.Exists(customPath)
                    ? new(mode, customPath, AppText.T("Custom Python"), false)
                    : new(mode, null, AppText.T("Custom Python"), false,
                        AppText.F($"The custom interpreter {customPath} does not exist."));
            default:
                // Once the shared default environment exists, bundled-Python projects run in it: it
                // was made from the bundled runtime and still sees the bundled packages.
                if (DefaultEnvironmentPython() is { } shared)
                    return new(mode, shared, AppText.T("Bundled Python (default environment)"), true);
                return BundledPython() is { } bundled
                    ? new(mode, bundled, AppText.T("Bundled Python"), true)
                    : new(mode, null, AppText.T("Bundled Python"), true,
                        AppText.T("The bundled runtime is missing. Reinstall Py Editor or choose an interpreter in Project Settings."));
        }
    }

    /// <summary>
    /// Interpreters a project's declared Python version may be matched against, best first: the bundled
    /// runtime, then those the Windows py launcher knows, then each python on PATH. Paths may repeat;
    /// <see cref="ProjectPythonRequirement.SelectInstalledAsync"/> removes repeats and probes each.
    /// </summary>
    public async Task<IReadOnlyList<string>> InstalledCandidatesAsync()
    {
        var candidates = new List<string>();
        if (BundledPython() is { } bundled) candidates.Add(bundled);
        if (OperatingSystem.IsWindows())
        {
            // "py -0p" prints one installed interpreter a line, its tag first and its full path last;
            // the path may hold spaces, so it is taken from its drive letter on, without the " *"
            // that older launchers put after the default one.
            var launcher = await ProcessRunner.RunAsync(new ProcessCommand("py", ["-0p"]), TimeSpan.FromSeconds(10));
            if (launcher.Succeeded)
                candidates.AddRange(launcher.StandardOutput.Split('\n')
                    .Select(line => Regex.Match(line, @"[A-Za-z]:\\.*\S").Value.TrimEnd(' ', '*'))
                    .Where(File.Exists));
        }
        var name = OperatingSystem.IsWindows() ? "python.exe" : "python3";
        candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, name))
            .Where(File.Exists));
        return candidates;
    }
}
