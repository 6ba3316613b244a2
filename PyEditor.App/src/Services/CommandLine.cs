using PyEditor.Core.Processes;

namespace PyEditor.App.Services;

/// <summary>The paths a launch names, from its arguments or from a forwarded command line.</summary>
public static class CommandLine
{
    /// <summary>
    /// Existing files and folders as full paths. Switches and empty items are dropped, and so are
    /// paths that do not exist, which WindowManager.Open could not open anyway.
    /// </summary>
    public static IReadOnlyList<string> Paths(IEnumerable<string> args) => args
        .Where(arg => !string.IsNullOrWhiteSpace(arg) && !arg.StartsWith('-') && !(OperatingSystem.IsWindows() && arg.StartsWith('/')))
        .Select(arg => Path.GetFullPath(arg.Trim()))
        .Where(path => File.Exists(path) || Directory.Exists(path))
        .ToList();

    /// <summary>Splits a command line the way Windows splits the arguments of a process.</summary>
    public static IEnumerable<string> Split(string commandLine) => ArgumentText.Split(commandLine);
}
