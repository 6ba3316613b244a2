namespace PyEditor.Core.Settings;

/// <summary>Ace's dark themes offered for Midnight: the name shown and the Ace module the page loads.</summary>
public static class SyntaxThemes
{
    public static IReadOnlyList<(string Name, string Theme)> Dark { get; } =
    [
        ("One Dark", "ace/theme/one_dark"),
        ("Tomorrow Night", "ace/theme/tomorrow_night"),
        ("Dracula", "ace/theme/dracula"),
        ("Monokai", "ace/theme/monokai"),
        ("Nord Dark", "ace/theme/nord_dark"),
        ("Solarized Dark", "ace/theme/solarized_dark"),
        ("GitHub Dark", "ace/theme/github_dark"),
    ];
}
