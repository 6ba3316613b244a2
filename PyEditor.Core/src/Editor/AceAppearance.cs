using System.Text.Json;

namespace PyEditor.Core.Editor;

/// <summary>
/// The font and the window's panel colour, applied after every open and settings change, so the
/// editor blends with the app whatever Ace theme draws the text.
/// </summary>
public static class AceAppearance
{
    public static string ApplyScript(string fontFamily, double fontSize, string panelColor)
        => $"main.apply_appearance({JsonSerializer.Serialize(fontFamily)}, {JsonSerializer.Serialize(fontSize)}, {JsonSerializer.Serialize(panelColor)})";
}
