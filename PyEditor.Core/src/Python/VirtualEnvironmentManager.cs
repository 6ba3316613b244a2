using PyEditor.Core.Localization;
using PyEditor.Core.Processes;

namespace PyEditor.Core.Python;

/// <summary>Creates venvs with the standard venv module and checks that their pip runs.</summary>
public static class VirtualEnvironmentManager
{
    static readonly TimeSpan CreateTimeout = TimeSpan.FromMinutes(10);

    public static string IncompleteProjectMessage => AppText.T("The project environment is incomplete: pip does not run in it. Add pip, or create the .venv again.");

    public static string PipUnavailableMessage => AppText.T("pip is not available in this interpreter. Add pip, or create a project .venv.");

    /// <summary>
    /// Runs <c>python -m venv</c> into <paramref name="directory"/>. With <paramref name="systemSitePackages"/>
    /// the environment keeps seeing the base interpreter's packages, which the shared default
    /// environment needs to keep the bundled packages. Without <paramref name="pip"/> pip is left out,
    /// so that adding it can fail on its own and be repaired.
    /// </summary>
    public static async Task<ProcessResult> CreateAsync(string python, string directory, bool systemSitePackages = false,
        Action<string>? progress = null, CancellationToken cancellationToken = default, bool pip = true)
    {
        var arguments = new List<string> { "-m", "venv" };
        if (systemSitePackages) arguments.Add("--system-site-packages");
        if (!pip) arguments.Add("--without-pip");
        arguments.Add(directory);
        var command = new ProcessCommand(python, arguments) { Environment = PythonLaunch.BaseEnvironment() };
        progress?.Invoke(command.DisplayText + Environment.NewLine);
        var result = await ProcessRunner.RunAsync(command, CreateTimeout, cancellationToken: cancellationToken);
        progress?.Invoke(result.CombinedOutput);
        return result;
    }

    /// <summary>pip counts as present only when it actually runs, not when its files merely exist.</summary>
    public static async Task<bool> PipRunsAsync(string python) =>
        (await ProcessRunner.RunAsync(new ProcessCommand(python, ["-m", "pip", "--version"])
        { Environment = PythonLaunch.BaseEnvironment() }, TimeSpan.FromMinutes(1))).Succeeded;

    /// <summary>The reason a failed <see cref="CreateAsync"/> gives the user, with the tool's own output.</summary>
    public static string SetupFailure(ProcessResult result)
    {
        var output = result.CombinedOutput.Trim();
        if (result.TimedOut) return AppText.T("Creating the environment took too long and was stopped.");
        // A Python built without ensurepip (Debian's without python3-venv, for one) cannot make a venv with pip.
        if (output.Contains("ensurepip", StringComparison.Ordinal))
            return AppText.F($"This Python cannot create environments with pip (ensurepip is missing). Install its venv support or choose another interpreter.\n{output}");
        return AppText.F($"python -m venv exited with code {result.ExitCode}.\n{output}");
    }
}
