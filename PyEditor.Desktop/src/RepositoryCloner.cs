using PyEditor.Core.Git;
using PyEditor.Core.Processes;

namespace PyEditor.Desktop;

/// <summary>What a clone produced: Git's result and the folder the repository was cloned into.</summary>
public sealed record CloneResult(ProcessResult Result, string Folder);

/// <summary>The Git-backed jobs the launcher offers before any project is open.</summary>
public static class RepositoryCloner
{
    /// <summary>
    /// Clones <paramref name="url"/> into <paramref name="folder"/>, which Git creates and which
    /// must not exist yet or be empty. The folder is made absolute first because Git runs from the
    /// nearest repository around it, not from the app's working folder.
    /// </summary>
    public static async Task<CloneResult> CloneAsync(string url, string folder)
    {
        var destination = Path.GetFullPath(folder);
        var parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        var result = await new GitClient(parent).RunAsync(["clone", "--", url, destination]);
        return new CloneResult(result, destination);
    }
}
