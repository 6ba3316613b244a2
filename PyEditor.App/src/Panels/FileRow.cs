using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using PyEditor.App.Controls;
using PyEditor.Core.Git;

namespace PyEditor.App.Panels;

/// <summary>
/// One entry of the explorer tree as a tree item: an observable
/// object the list binds to directly, so expanding a directory is just
/// <see cref="IsExpanded"/> changing rather than the whole tree
/// being rebuilt into new items.
/// </summary>
public sealed partial class FileRow(string path, bool isDirectory, int depth) : ObservableObject
{
    /// <summary>
    /// Path is the full path; Name, Glyph and NameOpacity are all derived from it, so it is fixed
    /// for the row's lifetime.
    /// </summary>
    public string Path { get; } = path;
    public bool IsDirectory { get; } = isDirectory;
    public int Depth { get; } = depth;

    /// <summary>
    /// The row's name, its source-control marker as a
    /// screen-reader-friendly sentence (for example "modified" or
    /// "staged and modified"), and whether it is a file or an
    /// expanded or collapsed folder, so Narrator says a word rather
    /// than a row quietly carrying a colored dot.
    /// </summary>
    public string AccessibleName
    {
        get
        {
            // An empty description means no marker, and then the sentence omits that part rather
            // than leaving a stray comma.
            string description = GitMarkerDescriptions.Describe(GitMarker);
            string markerPart = !string.IsNullOrEmpty(description) ? $", {description}" : "";
            string kind = IsDirectory
                ? IsExpanded ? ", expanded" : ", collapsed"
                : ", file";
            // For example "app.py, modified, file" or "src, collapsed".
            return $"{Name}{markerPart}{kind}";
        }
    }

    /// <summary>
    /// Returning the spoken label lets Narrator read the row even where no explicit name is bound.
    /// </summary>
    public override string ToString() => AccessibleName;

    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// Each level adds 14 on top of an 8 base, so depth 0 sits at 8 and depth 2 at 36.
    /// </summary>
    public Thickness Indent => new(8 + (Depth * 14), 0, 0, 0);

    public string Glyph => IsDirectory
        ? IsExpanded ? "\uE838" : "\uE8B7"
        : Ui.FileGlyph(Path);

    /// <summary>
    /// The small chevron points right when a folder is collapsed and
    /// down when it is expanded; a file gets no chevron.
    /// </summary>
    public string Chevron => !IsDirectory
        ? ""
        : IsExpanded ? "\uE70D" : "\uE76C";

    /// <summary>
    /// Hidden entries (a leading dot) and cache folders are shown
    /// dimmer than normal names.
    /// </summary>
    public double NameOpacity => Name.StartsWith('.') || Name == "__pycache__" ? 0.55 : 1;

    /// <summary>
    /// Glyph, Chevron and AccessibleName all read IsExpanded, so each is re-announced when it
    /// flips; without these the icon and spoken state would go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph))]
    [NotifyPropertyChangedFor(nameof(Chevron))]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial bool IsExpanded { get; set; }

    /// <summary>
    /// "" for a clean, ignored or not-a-repository row,
    /// "modified"/"untracked"/"staged" for one file, or "dirty" for a
    /// folder containing a change, set from outside rather than
    /// computed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial string GitMarker { get; set; } = "";
}
