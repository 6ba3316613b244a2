/*
 * Holds the state of one open editor tab: its path, in-memory buffer, last text synced with disk,
 * encoding and line-ending details, and the preview-only, dirty and missing flags. Rename and the
 * generated change hooks for IsDirty and IsMissing raise change notices for Title and the
 * path-derived names so bound views refresh.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PyEditor.Core.Editor;

namespace PyEditor.Desktop;

/// <summary>An open editor tab.</summary>
public sealed partial class EditorDocument : ObservableObject
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".webp", ".svg" };

    public EditorDocument(string path)
    {
        Path = path;
        // Preview-only is decided once, from the file size via EditorOpenPolicy; a path that does
        // not exist yet is never preview-only.
        IsPreviewOnly = File.Exists(path)
            && !EditorOpenPolicy.ShouldLoadInEditor(path, new FileInfo(path).Length);
        LineEnding = "\n";
        IsEditable = true;
        EncodingName = "UTF-8";
    }

    public string Path { get; private set; }
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// The extension set lists .svg, but this check excludes it, so SVG files do not count as
    /// images.
    /// </summary>
    public bool IsImage => ImageExtensions.Contains(System.IO.Path.GetExtension(Path))
        && !Path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
    public bool IsPython => Path.EndsWith(".py", StringComparison.OrdinalIgnoreCase)
                            || Path.EndsWith(".pyw", StringComparison.OrdinalIgnoreCase);
    public bool IsMarkdown => Path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                              || Path.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase);
    public bool IsPreviewOnly { get; set; }
    [ObservableProperty] private bool isDirty;

    public string? Buffer { get; set; }

    /// <summary>Last text read from / written to disk (disk comparisons).</summary>
    public string? SavedText { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    public string LineEnding { get; set; } = "\n";
    public bool IsEditable { get; set; } = true;
    public string EncodingName { get; set; } = "UTF-8";
    public byte[]? OriginalBytes { get; set; }
    [ObservableProperty] private bool isMissing;
    public DateTime? LastExternalNoticeTimeUtc { get; set; }

    /// <summary>
    /// A dirty, missing file named a.py gives "● a.py (missing)".
    /// </summary>
    public string Title => (IsDirty ? "● " : "") + Name + (IsMissing ? " (missing)" : "");

    public void Rename(string path)
    {
        Path = path;
        OnPropertyChanged(nameof(Path));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Title));
    }

    partial void OnIsDirtyChanged(bool value) => OnPropertyChanged(nameof(Title));
    partial void OnIsMissingChanged(bool value) => OnPropertyChanged(nameof(Title));
}
