/*
 * Converts paths between absolute and Git-repository-relative form, resolving directory symbolic
 * links on both sides first so that a file reached through a link still lies under the root.
 */
namespace PyEditor.Core.Git;

public static class GitPaths
{
    public static string ToRepositoryRelative(string file, string root)
    {
        if (Projects.ProjectPaths.PathsEqual(file, root))
            return ".";

        var normalizedFile = Path.GetFullPath(file);
        // Only the parent directory is canonicalized; the file name is appended unresolved, so a
        // linked file keeps its own name.
        var fileDirectory = CanonicalPath(Path.GetDirectoryName(normalizedFile)!);
        var canonicalFile = Path.Combine(fileDirectory, Path.GetFileName(normalizedFile));
        return Projects.ProjectPaths.Relative(canonicalFile, CanonicalPath(root))
               ?? throw new ArgumentException(Localization.AppText.T("The file is outside the Git repository."), nameof(file));
    }

    public static string FromRepositoryRelative(string path, string root) =>
        Projects.ProjectPaths.Resolve(path, root);

    public static string CanonicalPath(string path)
    {
        var absolutePath = Path.GetFullPath(path);
        var current = Path.GetPathRoot(absolutePath)!;
        foreach (var segment in absolutePath[current.Length..]
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (!Directory.Exists(current))
                continue;

            // Follows the whole link chain, then canonicalizes the target again, since its parents
            // may be links too; segments that do not exist are kept as written.
            var target = new DirectoryInfo(current).ResolveLinkTarget(true);
            if (target is not null)
                current = CanonicalPath(target.FullName);
        }

        return Projects.ProjectPaths.Normalize(current);
    }
}
