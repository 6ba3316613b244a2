/*
 * Row models that panel lists bind to, each wrapping coverage, git, package, learning, stack-frame
 * or variable data and computing display text, brushes, visibility and indentation on every
 * property read. Each overrides ToString to give a one-line description. VariableRow alone holds
 * mutable state and raises change notifications so its chevron follows expansion.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PyEditor.Core.Git;
using PyEditor.Core.Localization;
using PyEditor.App.Services;

namespace PyEditor.App.Panels;

public sealed record CoverageRow(
    string RelativePath,
    double Percent,
    int Missing,
    string File,
    IReadOnlyList<int> MissingLines)
{
    public override string ToString()
        => AppText.F($"{RelativePath}, {PercentText} covered");

    public string PercentText => $"{Percent:0}%";
    /// <summary>
    /// Clamps the bar to 0..100, so a reported 104.5 draws a full bar and a negative value draws an
    /// empty one.
    /// </summary>
    public double Bar => Math.Clamp(Percent, 0, 100);
    public string MissingText => Missing == 0
        ? AppText.T("fully covered")
        : AppText.F($"{Missing} lines missed");
}

public sealed record GitChangeRow(GitFileChange Change, bool StagedSection)
{
    public override string ToString() => $"{Change.Kind}: {Path}";
    public string Path => Change.Path;
    /// <summary>
    /// Forward slashes become backslashes before splitting, so "src/app/main.py" gives Name
    /// "main.py" and Directory "src\app".
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Change.Path.Replace('/', '\\'));
    public string Directory => System.IO.Path.GetDirectoryName(Change.Path.Replace('/', '\\')) ?? "";
    public string Letter => Change.StatusLetter.ToString();
    /// <summary>
    /// Added and copied files use the success brush, deleted and unmerged files the error brush,
    /// and every other kind falls back to the warning brush.
    /// </summary>
    public Brush Brush => ThemeService.Brush(Change.Kind switch
    {
        GitChangeKind.Added or GitChangeKind.Copied => "PySuccessBrush",
        GitChangeKind.Deleted or GitChangeKind.Unmerged => "PyErrorBrush",
        _ => "PyWarningBrush"
    });
}

public sealed record CommitRow(GitCommit Commit)
{
    public override string ToString() => Subject + ", " + Meta;
    public string Subject => Commit.Subject;
    public string Meta => $"{Commit.ShortHash} · {Commit.Author} · {Commit.Date.LocalDateTime:g}";
    public string Refs => Commit.Refs;
    /// <summary>
    /// Collapsed when Refs is null or empty.
    /// </summary>
    public Visibility RefsVisibility => string.IsNullOrEmpty(Commit.Refs)
        ? Visibility.Collapsed
        : Visibility.Visible;
}

public sealed record PackageRow(string Name, string Version, string? Latest)
{
    public override string ToString() => Name + " " + Version;
    /// <summary>
    /// A null Latest means no update: the text is empty and the update element is collapsed.
    /// </summary>
    public string UpdateText => Latest is null ? "" : "→ " + Latest;
    public Visibility UpdateVisibility => Latest is null ? Visibility.Collapsed : Visibility.Visible;
}

public sealed record LearnRow(string Title, string Summary, string Path, string KindText, string Glyph)
{
    public override string ToString() => Title;
}

public sealed record FrameRow(int Id, string Name, string? File, int Line)
{
    public override string ToString() => Name + ", " + Location;
    /// <summary>
    /// Frames without a file show an empty location, otherwise the file name and line, e.g.
    /// "main.py:12".
    /// </summary>
    public string Location => File is null ? "" : $"{Path.GetFileName(File)}:{Line}";
}

public sealed partial class VariableRow(string name, string value, string? type,
                                        int reference, int depth)
    : ObservableObject
{
    public override string ToString() => Name + " = " + Value;
    public string Name { get; } = name;
    public string Value { get; } = value;
    public string Type { get; } = type ?? "";
    public int Reference { get; } = reference;
    public int Depth { get; } = depth;
    /// <summary>
    /// Each depth level adds 14 to a base of 6, so depth 2 gives a left margin of 34.
    /// </summary>
    public Thickness Indent => new(6 + Depth * 14, 0, 0, 0);
    /// <summary>
    /// Only rows with a positive reference get a chevron, and its glyph depends on IsExpanded.
    /// </summary>
    public string Chevron => Reference <= 0 ? "" : IsExpanded ? "\uE70D" : "\uE76C";

    [ObservableProperty]
    private bool isExpanded;

    /// <summary>
    /// Chevron is computed, so it must be re-announced here or bound views keep the old glyph.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
        => OnPropertyChanged(nameof(Chevron));
}
