/*
 * Turns raw Git output into error text for the user. When the output mentions index.lock, it
 * appends localized advice about the lock file. It also builds a clone-failure message that can
 * warn about a folder left at the destination.
 */
using PyEditor.Core.Localization;

namespace PyEditor.Core.Git;

public static class GitErrorText
{
    private static string LockGuidance => AppText.T("Close any Git operation or commit editor first. If no Git process is running and the lock is stale, remove the named index.lock file manually, then retry.");
    /// <summary>
    /// The ordinal check for the guidance text means that passing already-described text through
    /// Describe again does not add the advice twice.
    /// </summary>
    public static string Describe(string output) =>
        output.Contains("index.lock", StringComparison.OrdinalIgnoreCase) && !output.Contains(LockGuidance, StringComparison.Ordinal)
            ? output.TrimEnd() + "\n\n" + LockGuidance : output;

    /// <summary>
    /// The exists flag decides whether the partial-folder warning naming the destination is added
    /// after the described output.
    /// </summary>
    public static string CloneFailure(string output, string destination, bool exists) =>
        AppText.T("Clone failed.\n") + Describe(output.Trim()) + (exists ? AppText.F($"\nA partial folder may remain at {destination}. Inspect it and choose a different location, or remove that incomplete folder before retrying.") : "");
}
