using Microsoft.UI.Xaml.Media;
using PyEditor.App.Services;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Localization;

namespace PyEditor.App.Panels;

/// <summary>
/// Wraps a diagnostic with the path shown relative to the workspace, which is what Location prints.
/// </summary>
public sealed record ProblemRow(Diagnostic Diagnostic, string RelativePath)
{
    /// <summary>
    /// One whole sentence for a screen reader, the same content the
    /// row already shows visually plus where picking it goes (its own
    /// file and line), rather than leaving Narrator to assemble it
    /// from the row's separate pieces.
    /// </summary>
    public override string ToString() =>
        $"{AppText.T(Diagnostic.Severity.ToString())}: {Message}, {Location}";

    public string Message => Diagnostic.Message;

    /// <summary>
    /// Reads as "path:line:column", for example "src/app.py:12:5".
    /// </summary>
    public string Location => $"{RelativePath}:{Diagnostic.Line}:{Diagnostic.Column}";

    /// <summary>
    /// The code is appended only when present, giving "source code" or just the source.
    /// </summary>
    public string Source => Diagnostic.Code is null
        ? Diagnostic.Source
        : $"{Diagnostic.Source} {Diagnostic.Code}";

    /// <summary>
    /// Segoe Fluent ErrorBadge/Warning/Info glyphs per severity.
    /// </summary>
    public string Glyph => Diagnostic.Severity switch
    {
        DiagnosticSeverity.Error => "\uEA39",
        DiagnosticSeverity.Warning => "\uE7BA",
        _ => "\uE946",
    };

    /// <summary>
    /// Anything other than Error or Warning falls back to the accent brush.
    /// </summary>
    public string BrushKey => Diagnostic.Severity switch
    {
        DiagnosticSeverity.Error => "PyErrorBrush",
        DiagnosticSeverity.Warning => "PyWarningBrush",
        _ => "PyAccentBrush",
    };

    /// <summary>
    /// The brush is looked up by key on each read, so it follows the current theme.
    /// </summary>
    public Brush Brush => ThemeService.Brush(BrushKey);
}
