using Microsoft.UI.Xaml;
using PyEditor.Core.Localization;

namespace PyEditor.App.Panels;

/// <summary>
/// One entry of the document outline, padded by its own nesting depth
/// (a method inside a class, for instance) and prefixed with a
/// Segoe Fluent icon and a one-letter kind marker: C for a class,
/// m for a method, v for a module-level variable and f for a function.
/// </summary>
public sealed record OutlineRow(string Name, string Signature, string Kind, int Line, int Depth)
{
    /// <summary>
    /// One whole sentence for a screen reader, the same content the
    /// row already shows visually, rather than leaving Narrator to
    /// walk each of the row's separate visual pieces in turn.
    /// </summary>
    public override string ToString() => AppText.F(
        $"{AppText.T(Kind)} {Name}, line {Line}");

    /// <summary>
    /// The same 8 base plus 14 per level as the explorer, so depth 1 starts at 22.
    /// </summary>
    public Thickness Indent => new(8 + (Depth * 14), 0, 0, 0);

    /// <summary>
    /// Segoe Fluent Icons has no class/function distinction of its own,
    /// so existing icons stand in for a class, a variable, and
    /// everything else.
    /// </summary>
    public string Glyph => Kind switch
    {
        "Class" => "\uE8F1",
        "Variable" => "\uE943",
        _ => "\uE8C0",
    };

    /// <summary>
    /// A single letter that tells the kinds apart at a glance.
    /// </summary>
    public string KindLetter => Kind switch
    {
        "Class" => "C",
        "Method" => "m",
        "Variable" => "v",
        _ => "f",
    };
}
