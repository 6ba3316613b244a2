namespace PyEditor.Core.Editor;

/// <summary>
/// The editor settings the Ace page applies when a document opens and whenever the settings
/// change. Theme and Keybinding are Ace module paths ("ace/theme/one_dark", "ace/keyboard/vscode");
/// an empty Keybinding keeps Ace's own keys, so the page never has to know the settings' names.
/// FontFamily is a CSS font-family value.
/// </summary>
public sealed record AceEditorPreferences(
    string FontFamily,
    double FontSize,
    string Theme,
    string Keybinding,
    bool LineNumbers,
    bool SoftWrap,
    bool ShowInvisibles);
