using System.Text.Json;
using System.Text.Json.Serialization;
namespace PyEditor.Core.Settings;

/// <summary>
/// Midnight is the zero value, so an unset theme falls back to it.
/// </summary>
public enum AppTheme { Midnight, Obsidian, PythonBlue, WarmGraphite }
/// <summary>
/// Ollama is the zero value and therefore the default provider when none is chosen.
/// </summary>
public enum AssistantProviderId { Ollama, Anthropic, Gemini }

/// <summary>
/// The user's settings, saved as JSON by the settings service. Every property has a default, so a
/// file from an older version that lacks a setting still loads.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Code fonts offered in Editing settings: the name shown, and the CSS font-family the editor gets.</summary>
    public static IReadOnlyDictionary<string, string> CodeFonts { get; } = new Dictionary<string, string>
    {
        ["Cascadia Mono"] = "'Cascadia Mono', Consolas, monospace",
        ["Cascadia Code"] = "'Cascadia Code', 'Cascadia Mono', Consolas, monospace",
        ["Consolas"] = "Consolas, monospace",
        ["Lucida Console"] = "'Lucida Console', monospace",
        ["Courier New"] = "'Courier New', monospace",
    };

    /// <summary>Keymaps offered in Editing settings and the Ace keyboard module of each; empty keeps Ace's own keys.</summary>
    public static IReadOnlyDictionary<string, string> KeybindingPaths { get; } = new Dictionary<string, string>
    {
        ["Default"] = "",
        ["VS Code"] = "ace/keyboard/vscode",
        ["Sublime Text"] = "ace/keyboard/sublime",
        ["Vim"] = "ace/keyboard/vim",
        ["Emacs"] = "ace/keyboard/emacs",
    };

    /// <summary>"system" follows the Windows language; otherwise a tag from AppText.Languages.</summary>
    public string Language { get; set; } = "system";

    public AppTheme Theme { get; set; }

    /// <summary>A key of <see cref="CodeFonts"/>.</summary>
    public string FontFamily { get; set; } = "Cascadia Mono";

    public int FontSize { get; set; } = 14;

    /// <summary>A key of <see cref="KeybindingPaths"/>.</summary>
    public string Keybinding { get; set; } = "Default";

    /// <summary>The Ace theme Midnight uses; the other app themes bring their own.</summary>
    public string DarkSyntaxTheme { get; set; } = SyntaxThemes.Dark[0].Theme;

    public bool LineNumbers { get; set; } = true;

    public bool SoftWrap { get; set; }

    public bool ShowInvisibles { get; set; }

    public bool AutoSave { get; set; } = true;

    public bool FormatOnSave { get; set; }

    /// <summary>Ids of the tool windows left off the rails; empty is the recommended set.</summary>
    public List<string> HiddenTools { get; set; } = [];

    /// <summary>Null or empty opens the default shell.</summary>
    public string? TerminalShell { get; set; }

    public bool ClearRunOutputOnRun { get; set; }

    public bool CheckForUpdates { get; set; } = true;

    public DateTimeOffset? LastUpdateCheck { get; set; }

    public AssistantProviderId AssistantProvider { get; set; }

    /// <summary>Null lets the assistant pick the provider's first model.</summary>
    public string? AssistantModel { get; set; }

    public bool AssistantIncludeCurrentFile { get; set; } = true;

    public string OllamaUrl { get; set; } = "http://127.0.0.1:11434/";

    /// <summary>Zero leaves the context length to Ollama.</summary>
    public int OllamaContextLength { get; set; }

    /// <summary>
    /// What the editor page applies. Names the settings page stores become what Ace loads, so the
    /// page never needs the names; Midnight takes the chosen dark palette, other themes their own.
    /// </summary>
    public Editor.AceEditorPreferences ToAcePreferences() => new(
        CodeFonts.GetValueOrDefault(FontFamily, CodeFonts["Cascadia Mono"]),
        FontSize,
        Theme == AppTheme.Midnight ? DarkSyntaxTheme : ThemePalette.For(Theme).SyntaxTheme,
        KeybindingPaths.GetValueOrDefault(Keybinding, ""),
        LineNumbers,
        SoftWrap,
        ShowInvisibles);
}
