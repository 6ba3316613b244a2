/*
 * Decides whether a file may be shown to or acted on by the assistant, returning its
 * project-relative path or null. It refuses a blank path or root. It also refuses a path under a
 * dangling linked directory and a link that cannot be resolved. A path outside the project root
 * after links are followed is refused too, as is one where either the requested or the resolved
 * path has a blocked directory name, file name or extension.
 */
using PyEditor.Core.Git;
using System.IO;
using PyEditor.Core.Projects;

namespace PyEditor.Core.Assistant;

public static class AssistantFilePolicy
{
    private static readonly HashSet<string> BlockedComponents = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".venv", "venv", "site-packages", ".pyeditor-packages", ".pyeditor-run", "__pycache__",
        "node_modules", ".mypy_cache", ".pytest_cache", ".ruff_cache", ".cache", ".build", "build", "dist"
    };
    private static readonly HashSet<string> BlockedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".envrc", ".netrc", ".npmrc", ".pypirc"
    };
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pem", ".key", ".p12", ".pfx", ".jks", ".keystore", ".mobileprovision"
    };

    /// <summary>Opaque AI boundary shared by every context, path action, memory, and tool surface.</summary>
    public static bool IsAllowed(string file, string projectRoot) => RelativePath(file, projectRoot) != null;

    /// <summary>Returns the canonical project-relative path only when the target is usable by the AI.</summary>
    public static string? RelativePath(string file, string projectRoot)
    {
        if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(projectRoot)) return null;
        try
        {
            var full = Path.GetFullPath(file);
            for (var parent = Path.GetDirectoryName(full); parent != null; parent = Path.GetDirectoryName(parent))
                if (!Directory.Exists(parent) && new DirectoryInfo(parent).LinkTarget != null) return null;
            var root = GitPaths.CanonicalPath(projectRoot);
            var target = Path.Combine(GitPaths.CanonicalPath(Path.GetDirectoryName(full)!), Path.GetFileName(full));
            if (new FileInfo(target).LinkTarget != null)
            {
                // ResolveLinkTarget(true) follows a chain of links to the final target; a null
                // result means it could not be resolved, so the file is refused.
                var resolved = new FileInfo(target).ResolveLinkTarget(true);
                if (resolved == null) return null;
                target = Path.Combine(GitPaths.CanonicalPath(Path.GetDirectoryName(resolved.FullName)!), Path.GetFileName(resolved.FullName));
            }
            // Both paths are checked, so a harmless-looking link that points into .git is refused,
            // and so is a link inside .venv that points elsewhere.
            if (!ProjectPaths.IsInside(target, root) || IsBlocked(full) || IsBlocked(target)) return null;
            return ProjectPaths.Relative(target, root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    private static bool IsBlocked(string path)
    {
        // Every component of the full path is matched case-insensitively, including components
        // above the project root; e.g. any path with a Build folder is blocked.
        if (path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Any(BlockedComponents.Contains)) return true;
        var name = Path.GetFileName(path);
        // ".env" and names starting with ".env." are blocked, but a name that only ends in ".env"
        // is not.
        return name.Equals(".env", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".env.", StringComparison.OrdinalIgnoreCase)
            || BlockedNames.Contains(name) || BlockedExtensions.Contains(Path.GetExtension(path));
    }
}
