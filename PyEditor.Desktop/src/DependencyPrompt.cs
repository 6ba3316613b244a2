using PyEditor.Core.Localization;

namespace PyEditor.Desktop;

/// <summary>
/// The dialog body shown when a project's dependencies are missing; CanInstall
/// says whether the install action is offered.
/// </summary>
public sealed record DependencyPrompt(string Message,bool CanInstall)
{
    /// <summary>
    /// Read through AppText each time so the text follows the current UI language.
    /// </summary>
    public static string Title=>AppText.T("Missing project dependencies");
    public static string InstallAction=>AppText.T("Install Dependencies");
}
