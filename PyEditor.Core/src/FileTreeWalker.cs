namespace PyEditor.Core;

/// <summary>
/// Lists a project's files for Quick Open, leaving out the folders that hold no source of the
/// project's own (version control, caches, virtual environments, build output).
/// </summary>
public static class FileTreeWalker
{
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".venv", "venv", "env", "__pycache__", "node_modules", "build", "dist", ".tox",
        ".mypy_cache", ".pytest_cache", ".ruff_cache", "site-packages",
    };

    // Linked folders are not followed, so a link back up the tree cannot loop; unreadable
    // folders are passed over.
    private static readonly EnumerationOptions Folders = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
    private static readonly EnumerationOptions FilesOnly = new() { IgnoreInaccessible = true, AttributesToSkip = 0 };

    /// <summary>Full paths of the files below <paramref name="root"/>, lazily, folder by folder.</summary>
    public static IEnumerable<string> Files(string root)
    {
        var pending = new Stack<string>([root]);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(folder, "*", FilesOnly))
                yield return file;
            foreach (var child in Directory.EnumerateDirectories(folder, "*", Folders))
            {
                var name = Path.GetFileName(child);
                if (!SkippedFolders.Contains(name) && !name.EndsWith(".egg-info", StringComparison.OrdinalIgnoreCase))
                    pending.Push(child);
            }
        }
    }
}
