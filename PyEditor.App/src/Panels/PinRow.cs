using PyEditor.App.Controls;

namespace PyEditor.App.Panels;

/// <summary>One reference file offered by the Assistant panel.</summary>
public sealed record PinRow(string Path, string Name, string RelativePath)
{
    public override string ToString() => Name;

    /// <summary>
    /// The icon is chosen from the full Path, not the display Name.
    /// </summary>
    public string Glyph => Ui.FileGlyph(Path);
}
