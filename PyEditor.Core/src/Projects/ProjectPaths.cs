using PyEditor.Core.Localization;

namespace PyEditor.Core.Projects;

/// <summary>
/// The one place paths are compared. Windows file systems ignore case, so there two spellings of
/// one file must meet; elsewhere case is part of the name. The comparisons also take extension
/// form (<c>path.IsInside(root)</c>) for the panels that read that way.
/// </summary>
public static class ProjectPaths
{
    static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>For dictionaries and Distinct over paths; it does not normalise, so keys are stored normalised.</summary>
    public static StringComparer PathComparer { get; } = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The full path without a trailing separator, so "a/b/" and "a/./b" compare equal to "a/b".</summary>
    public static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    public static bool PathsEqual(this string a, string b) => string.Equals(Normalize(a), Normalize(b), Comparison);

    /// <summary>Strictly below root: the root itself is not inside itself, and "/a/bc" is not inside "/a/b".</summary>
    public static bool IsInside(this string path, string root)
    {
        var full = Normalize(path);
        var parent = Normalize(root);
        // A file system root keeps its separator after trimming ("/" or "C:\"), so no second one is expected.
        var prefix = Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar;
        return full.Length > prefix.Length && full.StartsWith(prefix, Comparison);
    }

    /// <summary>The path relative to root, "." for root itself, or null when the path lies outside root.</summary>
    public static string? Relative(this string path, string root)
    {
        if (PathsEqual(path, root)) return ".";
        return IsInside(path, root) ? Path.GetRelativePath(Normalize(root), Normalize(path)) : null;
    }

    /// <summary>
    /// A stored relative path (forward slashes, as project files keep them) made absolute under root;
    /// an absolute path stays itself.
    /// </summary>
    public static string Resolve(string relative, string root) =>
        Normalize(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>
    /// A path stored in project settings must stay inside the project, so a shared settings file
    /// cannot point a tool elsewhere: no absolute path, no drive, no ".." segment.
    /// </summary>
    public static void ValidateRelative(string path)
    {
        var segments = path.Split('/', '\\');
        if (path.Length == 0 || Path.IsPathRooted(path) || path[0] is '/' or '\\' || path.Contains(':')
            || segments.Any(s => s == "..") || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            throw ProjectConfigurationException.InvalidRelativePath(path);
    }

    /// <summary>
    /// Why a recent entry cannot be opened, or null when it can. A project must be an existing
    /// folder; any other entry an existing file.
    /// </summary>
    public static string? OpeningError(string path, bool isFolder)
    {
        if (string.IsNullOrWhiteSpace(path)) return AppText.T("No location was given.");
        if (isFolder ? !Directory.Exists(path) : !File.Exists(path))
            return isFolder ? AppText.F($"The folder {path} no longer exists.") : AppText.F($"The file {path} no longer exists.");
        return null;
    }
}
