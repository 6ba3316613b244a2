/*
 * Builds the cards shown for recent projects from the app catalog, drops entries that can no
 * longer be opened, and supplies their display text and a search filter. Starter projects never
 * opened use their catalog title and summary; the others show their folder and how long ago they
 * were opened.
 */
using PyEditor.Core.Learn;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;

namespace PyEditor.Desktop;

public sealed record ProjectCard(
    string Name,
    string Path,
    string BookmarkId,
    DateTimeOffset Opened,
    bool IsStarter,
    string? Summary
)
{
    // Starter projects that were never opened show their summary instead of a location
    // and opening date.
    public string Description => IsStarter ? Summary ?? AppText.T("Starter project") : Location;
    public string Footer => IsStarter ? AppText.T("Starter project · not opened yet") : LastOpened;

    public override string ToString() => Name + ", " + Footer;

    /// <summary>
    /// Splits on spaces, underscores and hyphens and takes up to two first letters:
    /// "my_first-project" gives "MF", a single word gives one letter, and a name made only of
    /// separators gives "".
    /// </summary>
    public string Initials => string.Concat(Name.Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
    /// <summary>
    /// GetDirectoryName yields null for a root path, and then the path itself is shown.
    /// </summary>
    public string Location => System.IO.Path.GetDirectoryName(Path) ?? Path;
    public string LastOpened => AppText.T("Opened ") + Relative(Opened);
    /// <summary>
    /// Only starter projects point at a file, and only when main.py exists in the project folder;
    /// otherwise null.
    /// </summary>
    public string? FileToOpen => IsStarter && File.Exists(System.IO.Path.Combine(Path, "main.py")) ? System.IO.Path.Combine(Path, "main.py") : null;

    public static IReadOnlyList<ProjectCard> Load()
        // Exclude recents that can no longer be opened.
        => AppServices.Catalog.RecentProjects.Where(r => ProjectPaths.OpeningError(r.LastKnownPath, true) is null)
            .Select(r => new ProjectCard(
                r.IsUnopenedStarter ? LearnCatalog.Title(r.DisplayName) : r.DisplayName,
                r.LastKnownPath,
                r.BookmarkId,
                r.LastOpenedAt,
                r.IsUnopenedStarter,
                r.IsUnopenedStarter ? LearnCatalog.ProjectSummary(r.LastKnownPath) : null))
            .ToList();

    /// <summary>
    /// An empty query returns the same list instance; otherwise a case-insensitive match on name,
    /// path or summary.
    /// </summary>
    public static IReadOnlyList<ProjectCard> Filter(IReadOnlyList<ProjectCard> cards, string query)
        => query.Length == 0 ? cards
            : cards.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || p.Path.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (p.Summary?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

    /// <summary>
    /// For example, 90 minutes gives "1 h ago" and 3.5 days gives "3 days ago"; seven days or more
    /// shows the local date as day, short month and year. A future date has a negative age and
    /// shows "just now".
    /// </summary>
    private static string Relative(DateTimeOffset date)
    {
        var age = DateTimeOffset.Now - date;
        if (age.TotalMinutes < 1) return AppText.T("just now");
        if (age.TotalHours < 1) return AppText.F($"{(int)age.TotalMinutes} min ago");
        if (age.TotalDays < 1) return AppText.F($"{(int)age.TotalHours} h ago");
        if (age.TotalDays < 7) return AppText.F($"{(int)age.TotalDays} days ago");
        return date.ToLocalTime().ToString("d MMM yyyy");
    }
}
