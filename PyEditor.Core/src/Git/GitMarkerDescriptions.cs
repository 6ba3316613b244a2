/*
 * Maps single-character Git status markers to localized descriptions. Both "?" and "U" read as
 * untracked, and any unrecognized marker yields an empty string.
 */
using PyEditor.Core.Localization;

namespace PyEditor.Core.Git;

public static class GitMarkerDescriptions
{
    public static string Describe(string marker) => marker switch
    {
        "M" => AppText.T("modified"),
        "A" => AppText.T("added"),
        "D" => AppText.T("deleted"),
        "?" or "U" => AppText.T("untracked"),
        "R" => AppText.T("renamed"),
        "!" => AppText.T("conflicted"),
        "•" => AppText.T("contains changes"),
        "C" => AppText.T("copied"),
        "T" => AppText.T("type changed"),
        _ => ""
    };
}
