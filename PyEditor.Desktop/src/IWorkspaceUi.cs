/*
 * Declares the prompts the workspace raises: save confirmation, external-change resolution,
 * save-as offers and error messages.
 */
using PyEditor.Core.Text;

namespace PyEditor.Desktop;

/// <summary>User interaction the workspace needs.</summary>
public interface IWorkspaceUi
{
    Task<bool?> AskSaveAsync(string fileName);
    Task<ExternalChangeChoice> AskExternalChangeAsync(string fileName, bool saving);
    Task<string?> OfferSaveAsAsync(string fileName, string message);
    void ShowError(string title, string message);
}
