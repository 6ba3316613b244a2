namespace PyEditor.Core.Settings;

/// <summary>
/// The colours of one app theme as CSS hex strings, so the same values feed XAML brushes, the
/// editor page and the terminal page. Accent is #RRGGBB because the terminal appends an alpha.
/// Description is source text; the settings page translates it when showing it.
/// </summary>
public sealed record ThemePalette(
    AppTheme Theme,
    string DisplayName,
    string Description,
    string Canvas,
    string Panel,
    string Raised,
    string Hover,
    string Border,
    string Text,
    string MutedText,
    string Accent,
    string AccentSubtle,
    string Gold,
    string Success,
    string Warning,
    string Error,
    string SyntaxTheme)
{
    /// <summary>One palette per AppTheme, in the enum's order.</summary>
    public static IReadOnlyList<ThemePalette> All { get; } =
    [
        new(AppTheme.Midnight, "Midnight", "Deep blue-black with the dark syntax palette of your choice.",
            "#0D1117", "#161B22", "#1C2230", "#21283B", "#30363D", "#E6EDF3", "#8B949E",
            "#58A6FF", "#1F3A5F", "#E3B341", "#3FB950", "#D29922", "#F85149", "ace/theme/one_dark"),
        new(AppTheme.Obsidian, "Obsidian", "Near-black surfaces with high contrast for bright rooms and long sessions.",
            "#09090B", "#131316", "#1B1B20", "#24242B", "#2E2E36", "#F4F4F5", "#A1A1AA",
            "#A78BFA", "#2E2650", "#FACC15", "#4ADE80", "#FBBF24", "#F87171", "ace/theme/tomorrow_night_bright"),
        new(AppTheme.PythonBlue, "Python Blue", "Python's own blue and yellow on a navy canvas.",
            "#0B1A2E", "#12243D", "#17304F", "#1D3A60", "#2A4A73", "#E8F0FA", "#93A8C4",
            "#4B8BBE", "#1A3A5C", "#FFD43B", "#5CC98A", "#E5B454", "#F2706B", "ace/theme/tomorrow_night_blue"),
        new(AppTheme.WarmGraphite, "Warm Graphite", "Soft graphite with warm accents, easy on the eyes at night.",
            "#1C1917", "#262220", "#2F2A27", "#3A3430", "#44403C", "#F5F0EB", "#A8A29E",
            "#F59E0B", "#4A3414", "#FCD34D", "#84CC16", "#FB923C", "#EF4444", "ace/theme/gruvbox"),
    ];

    /// <summary>The palette of a theme; a stored value this version does not know gets Midnight's.</summary>
    public static ThemePalette For(AppTheme theme) => All.FirstOrDefault(p => p.Theme == theme) ?? All[0];
}
