using PyEditor.Core.Processes;

namespace PyEditor.Core.Git;

public static class GitSummaries
{
    public static string Pull(ProcessResult result)
    {
        var output = result.StandardOutput.Trim();
        // Both spellings of Git's up-to-date message are matched, compared after trimming. Any
        // other output, including empty, reports a generic completion.
        return output is "Already up to date." or "Already up-to-date."
            ? PyEditor.Core.Localization.AppText.T("Already up to date.")
            : PyEditor.Core.Localization.AppText.T("Pull completed");
    }

    /// <summary>
    /// Fetch usually reports progress on stderr, so combined output is shown when present. Only
    /// blank output falls back to the translated label.
    /// </summary>
    public static string Fetch(ProcessResult result) => string.IsNullOrWhiteSpace(result.CombinedOutput)
        ? PyEditor.Core.Localization.AppText.T("Fetch completed") : result.CombinedOutput.Trim();

    public static string Push(ProcessResult result)
        => PyEditor.Core.Localization.AppText.T("Push completed");
}
