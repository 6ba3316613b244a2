using Microsoft.UI.Xaml;
using PyEditor.App.Controls;
using PyEditor.Core.Localization;

namespace PyEditor.App.Panels;

/// <summary>
/// One row of the Search panel: either a file group header, a file
/// name match, or one line's preview belonging to the file above it.
/// Picking a result (Enter or a double click) opens the file at
/// <see cref="Line"/> with the match selected.
/// </summary>
public sealed record SearchRow(
    string File,
    string RelativePath,
    int Line,
    int Column,
    string Preview,
    bool IsHeader)
{
    /// <summary>
    /// A file whose name, not contents, matched the pattern, mixed
    /// into the same rows as content results.
    /// </summary>
    public bool IsFileName { get; init; }

    /// <summary>
    /// A screen reader's whole sentence for one row, the same
    /// content the row already shows visually, rather than leaving
    /// Narrator to assemble it from whichever of the row's controls
    /// it walks into first.
    /// </summary>
    public override string ToString()
    {
        // A file-name match is checked before IsHeader, so it always reads as a matching file name
        // whatever IsHeader holds.
        if (IsFileName)
        {
            return AppText.F($"{RelativePath}, matching file name");
        }

        return IsHeader
            ? RelativePath
            : AppText.F($"Line {Line}: {Preview}");
    }

    /// <summary>
    /// Headers show no line number, file-name matches show a "File" label in its place, and content
    /// lines show their Line.
    /// </summary>
    public string LineText => IsHeader
        ? ""
        : IsFileName
            ? AppText.T("File")
            : Line.ToString();

    /// <summary>
    /// A header displays the file path; every other row shows its preview text.
    /// </summary>
    public string Display => IsHeader ? RelativePath : Preview;

    /// <summary>
    /// Semibold for a file-group header, regular for the match lines
    /// under it.
    /// </summary>
    public double FontWeightValue => IsHeader ? 600 : 400;

    /// <summary>
    /// Non-header rows are indented 14 so they sit under the header they belong to.
    /// </summary>
    public Thickness Indent => new(IsHeader ? 0 : 14, 0, 0, 0);

    /// <summary>
    /// The header row's icon, per the file's own extension; match
    /// lines below a header stay icon-less since the header above
    /// them already names and marks the file.
    /// </summary>
    public string Glyph => IsHeader ? Ui.FileGlyph(File) : "";
}
