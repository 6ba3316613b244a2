using PyEditor.Core.Localization;

namespace PyEditor.Core.Projects;

/// <summary>Detects a moved or removed project root without touching retained editor text.</summary>
public static class ProjectLocation
{
    /// <summary>Returns the user-facing warning for an absent project folder.</summary>
    public static string MissingMessage => AppText.T("The project folder was moved or deleted. Locate its new folder or close this project. Loaded editor text is retained.");

    /// <summary>Returns the warning when the folder is absent, otherwise null.</summary>
    public static string? MissingFolderMessage(string root) => Directory.Exists(root) ? null : MissingMessage;
}
