using System.Text.Json;
using System.Text.RegularExpressions;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Python;

namespace PyEditor.Core.Packages;

/// <summary>
/// Lists, installs and removes packages with the interpreter's own pip (<c>python -m pip</c>), so
/// packages always land in the environment that runs the project. pip finds its index through its own
/// configuration (pip.conf, PIP_INDEX_URL).
/// </summary>
public static class PackageManager
{
    static readonly TimeSpan ListTimeout = TimeSpan.FromMinutes(5);
    static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(20);

    public static async Task<PackageListResult> ListAsync(string python, bool checkUpdates)
    {
        var installed = await RunPipAsync(python, ["list", "--format=json"], null, ListTimeout);
        // Without a list there is nothing to show, so this failure is thrown; the panel checks it for a missing pip.
        if (!installed.Succeeded) throw new InvalidOperationException(installed.CombinedOutput.Trim());
        var packages = Read(installed.StandardOutput);
        if (!checkUpdates) return new(packages);
        // The outdated listing asks the index; when it fails the installed list still stands.
        var outdated = await RunPipAsync(python, ["list", "--outdated", "--format=json"], null, ListTimeout);
        if (!outdated.Succeeded) return new(packages, outdated.CombinedOutput.Trim());
        var latest = Read(outdated.StandardOutput).ToDictionary(p => p.Name, p => p.LatestVersion, StringComparer.OrdinalIgnoreCase);
        return new([.. packages.Select(p => p with { LatestVersion = latest.GetValueOrDefault(p.Name) })]);
    }

    /// <summary>pip may print warnings before its JSON line, so only the line holding the array is read.</summary>
    static List<InstalledPackage> Read(string output) =>
        JsonSerializer.Deserialize<List<InstalledPackage>>(
            output.Split('\n').FirstOrDefault(line => line.TrimStart().StartsWith('[')) ?? "[]") ?? [];

    public static Task<ProcessResult> InstallAsync(string python, string requirement, bool upgrade = false) =>
        RunPipAsync(python, upgrade ? ["install", "--upgrade", requirement] : ["install", requirement]);

    public static Task<ProcessResult> UninstallAsync(string python, string name) =>
        RunPipAsync(python, ["uninstall", "--yes", name]);

    /// <summary>The installed packages in requirements-file form.</summary>
    public static Task<ProcessResult> FreezeAsync(string python) => RunPipAsync(python, ["freeze"]);

    /// <summary>Installs pip with the standard library's ensurepip, which needs no network.</summary>
    public static Task<ProcessResult> EnsurePipAsync(string python) =>
        ProcessRunner.RunAsync(new ProcessCommand(python, ["-m", "ensurepip", "--upgrade", "--default-pip"])
        { Environment = PythonLaunch.BaseEnvironment() }, InstallTimeout);

    /// <summary>True for the interpreter's report that pip is not installed in it.</summary>
    public static bool IsPipMissing(string output) => Regex.IsMatch(output, @"No module named '?pip'?(\s|$)");

    /// <summary>
    /// Accepts a requirement such as "requests", "requests[socks]" or "numpy==2.3.*". Text starting with
    /// "-" is refused, since pip would read it as an option (an index URL, a requirements file).
    /// </summary>
    public static void ValidateRequirement(string requirement)
    {
        if (!Regex.IsMatch(requirement, @"^[A-Za-z0-9]([A-Za-z0-9._-]*[A-Za-z0-9])?\s*(\[\s*[A-Za-z0-9._-]+(\s*,\s*[A-Za-z0-9._-]+)*\s*\])?\s*((===|==|!=|<=|>=|~=|<|>)\s*[A-Za-z0-9.*+!_-]+\s*(,\s*(===|==|!=|<=|>=|~=|<|>)\s*[A-Za-z0-9.*+!_-]+\s*)*)?$"))
            throw new ArgumentException(AppText.F($"“{requirement}” is not a package requirement. Type a name with an optional version, e.g. requests or numpy==2.3.*"), nameof(requirement));
    }

    /// <summary>
    /// Runs <c>python -m pip</c>. The version check is off so no run reaches out to pypi.org on its own,
    /// and prompts are off because no one can answer them.
    /// </summary>
    public static Task<ProcessResult> RunPipAsync(string python, IEnumerable<string> arguments, string? workingDirectory = null) =>
        RunPipAsync(python, arguments, workingDirectory, InstallTimeout);

    static Task<ProcessResult> RunPipAsync(string python, IEnumerable<string> arguments, string? workingDirectory, TimeSpan timeout) =>
        ProcessRunner.RunAsync(new ProcessCommand(python, ["-m", "pip", "--disable-pip-version-check", "--no-input", .. arguments])
        {
            WorkingDirectory = workingDirectory,
            Environment = PythonLaunch.BaseEnvironment(),
        }, timeout);
}
