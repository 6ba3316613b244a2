/*
 * Chooses a recovery action from whether the file exists, its last saved text, the current disk
 * text and any unsaved editor text.
 */
namespace PyEditor.Core.Text;

public static class DocumentRecovery
{
    public static DocumentRecoveryAction Resolve(bool exists, string? savedText,
        string diskText, string? editorText)
    {
        if (!exists)
            return savedText is null && editorText is null
                ? DocumentRecoveryAction.Fail : DocumentRecoveryAction.Retain;
        if (savedText is null) return DocumentRecoveryAction.Load;
        // Unsaved editor text takes precedence over saved text, so disk "a", saved "a" and editor
        // "b" give Conflict.
        var mergedText = editorText ?? savedText;
        return diskText == mergedText ? DocumentRecoveryAction.Clean : DocumentRecoveryAction.Conflict;
    }
}
