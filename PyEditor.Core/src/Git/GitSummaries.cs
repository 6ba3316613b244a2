/*
 * Reduces Git process results to short localized status messages for pull, fetch and push.
 */
using PyEditor.Core.Processes;
using PyEditor.Core.Localization;

namespace PyEditor.Core.Git;

public static class GitSummaries
{
    public static string Pull(ProcessResult result)
    {
        var output = result.StandardOutput.Trim();
        // Only trimmed stdout exactly matching either spelling counts as up to date; any other
        // output, including empty, reports completion.
        return output is "Already up to date." or "Already up-to-date."
            ? AppText.T("Already up to date.")
            : AppText.T("Pull completed");
    }

    /// <summary>
    /// Whitespace-only output falls back to the fixed message; otherwise the trimmed output is
    /// shown.
    /// </summary>
    public static string Fetch(ProcessResult result) => string.IsNullOrWhiteSpace(result.CombinedOutput)
        ? AppText.T("Fetch completed") : result.CombinedOutput.Trim();

    /// <summary>
    /// The result is ignored.
    /// </summary>
    public static string Push(ProcessResult result)
        => AppText.T("Push completed");
}
