using System.Text.RegularExpressions;
using PyEditor.Core;
using PyEditor.Core.Localization;
using PyEditor.Core.Projects;
using PyEditor.Core.Text;

namespace PyEditor.Core.Search;

/// <summary>
/// How a search reads its query and which files it looks at. Include and Exclude are glob lists
/// separated by commas or semicolons ("*.py, src/**"); an empty Include means every file.
/// </summary>
public sealed record SearchOptions(bool MatchCase = false, bool WholeWord = false, bool UseRegex = false,
    string Include = "", string Exclude = "");

/// <summary>One match: a one-based line and column, its length, and the line it is on.</summary>
public sealed record SearchMatch(int Line, int Column, int Length, string Preview);

/// <summary>A file with matches in its text, or whose name matches (<see cref="NameMatches"/>), or both.</summary>
public sealed record SearchFileResult(string File, string RelativePath, bool NameMatches, IReadOnlyList<SearchMatch> Matches);

/// <summary>What Replace All changed, and the files it left alone with the reason for each.</summary>
public sealed record ReplaceOutcome(int Files, int Replacements, IReadOnlyList<string> Skipped);

/// <summary>
/// Find and replace across a project's files: the folders Quick Open leaves out (.git, .venv,
/// caches, build output) are left out here too, binary files and files over
/// <see cref="MaxFileBytes"/> are passed over, and replacements are written through
/// <see cref="TextFileCodec"/> so each file keeps its encoding and line endings.
/// </summary>
public static class WorkspaceSearch
{
    /// <summary>Larger files are data or generated code, not text a user searches through.</summary>
    public const long MaxFileBytes = 5 * 1024 * 1024;

    /// <summary>A preview longer than this is cut around the match, so minified lines stay readable in a row.</summary>
    private const int PreviewLength = 160;

    /// <summary>The query as a regular expression; an invalid regular expression throws ArgumentException with the reason.</summary>
    public static Regex Pattern(string query, SearchOptions options)
    {
        var pattern = options.UseRegex ? query : Regex.Escape(query);
        if (options.WholeWord) pattern = $@"\b(?:{pattern})\b";
        // A runaway user pattern gives up instead of freezing the search.
        return new Regex(pattern, (options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Multiline | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(2));
    }

    public static IReadOnlyList<SearchFileResult> Find(string root, string query, SearchOptions options, CancellationToken cancellationToken = default)
    {
        var pattern = Pattern(query, options);
        var results = new List<SearchFileResult>();
        foreach (var (file, relative) in Files(root, options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var nameMatches = pattern.IsMatch(Path.GetFileName(file));
            var matches = Read(file) is { } text ? Matches(pattern, text) : [];
            if (nameMatches || matches.Count > 0)
                results.Add(new SearchFileResult(file, relative, nameMatches, matches));
        }
        return results;
    }

    public static ReplaceOutcome ReplaceAll(string root, string query, string replacement, SearchOptions options)
    {
        var pattern = Pattern(query, options);
        int files = 0, replacements = 0;
        var skipped = new List<string>();
        foreach (var (file, relative) in Files(root, options))
        {
            if (Read(file) is not { } text) continue;
            var count = pattern.Matches(text).Count;
            if (count == 0) continue;
            try
            {
                var original = File.ReadAllBytes(file);
                if (!TextFileCodec.Decode(original, Path.GetExtension(file)).IsEditable)
                {
                    skipped.Add(AppText.F($"{relative}: its encoding cannot be written back"));
                    continue;
                }
                TextFileCodec.RequireWritable(file);
                // Outside regular-expression mode the replacement is literal, so a "$1" typed as
                // text is written as typed.
                var edited = options.UseRegex ? pattern.Replace(text, replacement) : pattern.Replace(text, _ => replacement);
                File.WriteAllBytes(file, TextFileCodec.EncodeForSaving(edited, original, Path.GetExtension(file)));
                files++;
                replacements += count;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                skipped.Add(AppText.F($"{relative}: {error.Message}"));
            }
        }
        return new ReplaceOutcome(files, replacements, skipped);
    }

    /// <summary>The project's files that pass the include and exclude globs, with their forward-slash relative paths.</summary>
    private static IEnumerable<(string File, string Relative)> Files(string root, SearchOptions options)
    {
        var include = Globs(options.Include);
        var exclude = Globs(options.Exclude);
        foreach (var file in FileTreeWalker.Files(root))
        {
            var relative = (file.Relative(root) ?? file).Replace('\\', '/');
            if ((include.Count == 0 || include.Any(glob => glob.IsMatch(relative))) && !exclude.Any(glob => glob.IsMatch(relative)))
                yield return (file, relative);
        }
    }

    /// <summary>The decoded, LF-normalised text, or null for a binary, unreadable or oversized file.</summary>
    private static string? Read(string file)
    {
        try
        {
            if (new FileInfo(file).Length > MaxFileBytes) return null;
            return TextFileCodec.Normalize(TextFileCodec.Decode(File.ReadAllBytes(file), Path.GetExtension(file)).Text);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private static List<SearchMatch> Matches(Regex pattern, string text)
    {
        var matches = new List<SearchMatch>();
        var line = 1;
        var lineStart = 0;
        var scanned = 0;
        foreach (Match match in pattern.Matches(text))
        {
            // Line numbers are counted forward from the previous match, so a file is walked once.
            for (; scanned < match.Index; scanned++)
                if (text[scanned] == '\n') { line++; lineStart = scanned + 1; }
            var lineEnd = text.IndexOf('\n', lineStart);
            var lineText = text[lineStart..(lineEnd < 0 ? text.Length : lineEnd)];
            matches.Add(new SearchMatch(line, match.Index - lineStart + 1, match.Length, Preview(lineText, match.Index - lineStart)));
        }
        return matches;
    }

    private static string Preview(string line, int column)
    {
        var start = line.Length > PreviewLength ? Math.Clamp(column - PreviewLength / 4, 0, line.Length - PreviewLength) : 0;
        var preview = line.Substring(start, Math.Min(PreviewLength, line.Length - start)).Trim();
        return start > 0 ? "…" + preview : preview;
    }

    private static List<Regex> Globs(string list) =>
        [.. list.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Glob)];

    /// <summary>
    /// "**" crosses folders, "*" and "?" stay inside one name. A glob with no slash, such as
    /// "*.py" or "tests", matches a file or folder name anywhere in the path.
    /// </summary>
    private static Regex Glob(string glob)
    {
        var body = Regex.Escape(glob.Trim('/')).Replace(@"\*\*/", "(?:.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]");
        var anchored = glob.Contains('/') ? $"^{body}(?:/.*)?$" : $"(?:^|/){body}(?:/.*)?$";
        return new Regex(anchored, OperatingSystem.IsWindows() ? RegexOptions.IgnoreCase : RegexOptions.None);
    }
}
