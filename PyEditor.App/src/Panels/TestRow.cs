using System.Linq;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Services;
using PyEditor.Core.Localization;
using PyEditor.Core.Testing;

namespace PyEditor.App.Panels;

public sealed record TestRow(TestCaseResult Result, string? RelativePath = null)
{
    /// <summary>
    /// One whole sentence for a screen reader (test name, file,
    /// outcome, and message where there is one), the same inline-
    /// label convention this panel's other rows already follow.
    /// </summary>
    public override string ToString() => AccessibleName;

    /// <summary>
    /// Blank or null parts are dropped, so a test with no message ends at its outcome without a
    /// trailing comma.
    /// </summary>
    public string AccessibleName => string.Join(
        ", ",
        new[] { Name, RelativePath ?? Result.File, AppText.T(Result.Outcome.ToString()), Result.Message }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    public string Name => Result.DisplayName;

    /// <summary>
    /// With no message the duration is shown instead; 0.0423 seconds reads as "42 ms".
    /// </summary>
    public string Detail => Result.Message ?? $"{Result.Seconds * 1000:0} ms";

    public string Glyph => Result.Outcome switch
    {
        TestOutcome.Passed => "\uE73E",
        TestOutcome.Skipped => "\uE8D8",
        _ => "\uE711",
    };

    /// <summary>
    /// Every outcome other than Passed or Skipped is drawn as an error.
    /// </summary>
    public Brush Brush => ThemeService.Brush(Result.Outcome switch
    {
        TestOutcome.Passed => "PySuccessBrush",
        TestOutcome.Skipped => "PyMutedTextBrush",
        _ => "PyErrorBrush",
    });
}
