using PyEditor.Core.Projects;

namespace PyEditor.Core.Learn;

/// <summary>
/// The learning material that ships next to the app, read from plain files so content can be added
/// without code: Lessons/*.py, Examples/*.py, Guides/*.md and one folder per starter project under
/// Starters/ (with a README.md that summarises it). A title comes from the file or folder name
/// ("02_loops.py" is "Loops"); a summary is the first line of text in the file, below any heading.
/// </summary>
public static class LearnCatalog
{
    public static IReadOnlyList<LearnItem> Load(AppPaths paths)
    {
        var root = paths.LearnDirectory;
        var items = new List<LearnItem>();
        items.AddRange(Files(root, "Lessons", "*.py", LearnItemKind.Lesson));
        items.AddRange(Files(root, "Examples", "*.py", LearnItemKind.Example));
        var starters = Path.Combine(root, "Starters");
        if (Directory.Exists(starters))
            items.AddRange(Directory.EnumerateDirectories(starters).Order(StringComparer.OrdinalIgnoreCase)
                .Select(folder => new LearnItem(LearnItemKind.Starter, Title(Path.GetFileName(folder)), ProjectSummary(folder) ?? "", folder)));
        items.AddRange(Files(root, "Guides", "*.md", LearnItemKind.AiGuide));
        return items;
    }

    /// <summary>
    /// A readable title for a file or folder name: separators become spaces, a leading number that
    /// only orders the files is dropped, and each word starts with a capital ("01_hello-world" is
    /// "Hello World"). A name with nothing else left is returned as it is.
    /// </summary>
    public static string Title(string displayName)
    {
        var words = displayName.Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries)
            .SkipWhile(word => word.All(char.IsDigit))
            .Select(word => char.ToUpperInvariant(word[0]) + word[1..])
            .ToList();
        return words.Count == 0 ? displayName : string.Join(' ', words);
    }

    /// <summary>The first line of a starter project's README.md below its heading; null when there is none.</summary>
    public static string? ProjectSummary(string projectPath)
    {
        var readme = Path.Combine(projectPath, "README.md");
        return File.Exists(readme) ? FirstLine(readme) : null;
    }

    /// <summary>
    /// Copies a starter into a new folder of <paramref name="projectsFolder"/> and returns it. An
    /// earlier copy is never overwritten: the new one is numbered ("hello-python 2"), as imports are.
    /// </summary>
    public static string CopyStarterProject(LearnItem item, string projectsFolder)
    {
        Directory.CreateDirectory(projectsFolder);
        return ProjectImport.Copy(item.SourcePath, projectsFolder, projectsFolder);
    }

    private static IEnumerable<LearnItem> Files(string root, string folder, string pattern, LearnItemKind kind)
    {
        var path = Path.Combine(root, folder);
        if (!Directory.Exists(path))
            return [];
        return Directory.EnumerateFiles(path, pattern).Order(StringComparer.OrdinalIgnoreCase)
            .Select(file => new LearnItem(kind, Title(Path.GetFileNameWithoutExtension(file)), FirstLine(file) ?? "", file));
    }

    /// <summary>
    /// Skips blank lines and lines starting with '#' (Markdown headings, Python comments and the
    /// shebang), then drops docstring quotes, so a module docstring or a guide's first paragraph
    /// line reads as plain text.
    /// </summary>
    private static string? FirstLine(string file) => File.ReadLines(file)
        .Select(line => line.Trim().Trim('"', '\'').Trim())
        .FirstOrDefault(line => line.Length > 0 && !line.StartsWith('#'));
}
