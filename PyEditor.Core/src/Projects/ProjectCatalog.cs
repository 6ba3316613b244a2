using System.Text.Json;

namespace PyEditor.Core.Projects;

/// <summary>
/// One entry of the recent list. BookmarkId stays the same while the entry lives, so the launcher
/// can name an entry whose path changes; a starter stays unopened until its first open.
/// </summary>
public sealed record RecentProject(string BookmarkId, string LastKnownPath, string DisplayName, DateTimeOffset LastOpenedAt, bool IsUnopenedStarter);

/// <summary>
/// The recent projects and the starter projects the launcher lists, most recent first, saved as
/// JSON in the data folder the caller names so every window sees one list.
/// </summary>
public sealed class ProjectCatalog
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    readonly string _file;
    readonly object _gate = new();
    List<RecentProject> _recent;

    public ProjectCatalog(string dataFolder)
    {
        _file = Path.Combine(dataFolder, "recent-projects.json");
        _recent = Load(_file);
    }

    public IReadOnlyList<RecentProject> RecentProjects
    {
        get { lock (_gate) return _recent.ToList(); }
    }

    /// <summary>Records an open: the entry moves to the top and stops being an unopened starter.</summary>
    public void Register(string path)
    {
        path = ProjectPaths.Normalize(path);
        lock (_gate)
        {
            var existing = _recent.FirstOrDefault(r => ProjectPaths.PathsEqual(r.LastKnownPath, path));
            if (existing is not null) _recent.Remove(existing);
            _recent.Insert(0, new RecentProject(existing?.BookmarkId ?? Guid.NewGuid().ToString("N"), path,
                Path.GetFileName(path), DateTimeOffset.Now, false));
            Save();
        }
    }

    /// <summary>Adds starter projects that are not listed yet, after the recent ones, so they never push an opened project down.</summary>
    public void RegisterStarters(IEnumerable<string> paths)
    {
        lock (_gate)
        {
            foreach (var path in paths.Select(ProjectPaths.Normalize))
            {
                if (_recent.Any(r => ProjectPaths.PathsEqual(r.LastKnownPath, path))) continue;
                _recent.Add(new RecentProject(Guid.NewGuid().ToString("N"), path, Path.GetFileName(path), DateTimeOffset.Now, true));
            }
            Save();
        }
    }

    /// <summary>Forgets the list only; no project file is touched.</summary>
    public void ClearRecent()
    {
        lock (_gate)
        {
            _recent = [];
            Save();
        }
    }

    /// <summary>
    /// Menu titles in step with the records. Projects that share a folder name get their parent
    /// folder added, so two "app" projects can be told apart.
    /// </summary>
    public static IReadOnlyList<string> RecentMenuTitles(IReadOnlyList<RecentProject> recent) =>
        recent.Select(r => recent.Count(other => string.Equals(other.DisplayName, r.DisplayName, StringComparison.OrdinalIgnoreCase)) > 1
                ? $"{r.DisplayName} — {Path.GetFileName(Path.GetDirectoryName(r.LastKnownPath))}"
                : r.DisplayName)
            .ToList();

    /// <summary>A missing or unreadable list starts empty: the recent list is a convenience, not data to stop on.</summary>
    static List<RecentProject> Load(string file)
    {
        if (!File.Exists(file)) return [];
        try { return JsonSerializer.Deserialize<List<RecentProject>>(File.ReadAllText(file), Json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>Written to a temporary file and moved over the old one, so a crash never leaves half a list.</summary>
    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var temporary = _file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_recent, Json));
        File.Move(temporary, _file, overwrite: true);
    }
}
