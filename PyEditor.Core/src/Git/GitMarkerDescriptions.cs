namespace PyEditor.Core.Git;

public static class GitMarkerDescriptions
{
    /// <summary>
    /// Unknown markers map to an empty string rather than throwing. "?" and "U" share the untracked
    /// label, and "!" means conflicted here, not ignored.
    /// </summary>
    public static string Describe(string marker) => marker switch
    {
        "M" => PyEditor.Core.Localization.AppText.T("modified"),
        "A" => PyEditor.Core.Localization.AppText.T("added"),
        "D" => PyEditor.Core.Localization.AppText.T("deleted"),
        "?" or "U" => PyEditor.Core.Localization.AppText.T("untracked"),
        "R" => PyEditor.Core.Localization.AppText.T("renamed"),
        "!" => PyEditor.Core.Localization.AppText.T("conflicted"),
        "•" => PyEditor.Core.Localization.AppText.T("contains changes"),
        "C" => PyEditor.Core.Localization.AppText.T("copied"),
        "T" => PyEditor.Core.Localization.AppText.T("type changed"),
        _ => ""
    };
}
