/*
 * Decides editor loading: notebooks over the 1 MB limit get Preview only.
 */
using PyEditor.Core.Localization;

namespace PyEditor.Core.Editor;

public static class EditorOpenPolicy
{
    public const long NotebookEditorLimit = 1024 * 1024;

    public static string NotebookPreviewNotice => AppText.T("This notebook is larger than 1 MB; showing Preview only");

    /// <summary>
    /// Other extensions always load; a 1,048,577-byte notebook does not.
    /// </summary>
    public static bool ShouldLoadInEditor(string path, long size) => !path.EndsWith(".ipynb", StringComparison.OrdinalIgnoreCase) || size <= NotebookEditorLimit;
}
