/*
 * Builds small projects on disk and runs WorkspaceSearch.Find and ReplaceAll over them, checking
 * which files match, where each match falls and which bytes are written back. The first test mixes
 * a CRLF file that starts with a byte-order mark, a binary file, environment and build folders,
 * and a file that matches by name alone. The second test covers literal replacement text, a file
 * that cannot be decoded and an invalid pattern.
 */
using System.Text;
using PyEditor.Core.Search;

namespace PyEditor.Tests;

/// <summary>The Search panel's find in files and Replace All, through WorkspaceSearch on a small project.</summary>
public sealed class SearchTests
{
    [Fact]
    public async Task FindsAcrossFilesWithGlobsAndReplacesKeepingEachFilesEncoding()
    {
        using var project = new TempFolder();
        var app = project.Write("app.py", "total = 1\nprint(total)  # Total\n");
        var windows = Path.Combine(project.Path, "src", "legacy.py");
        Directory.CreateDirectory(Path.GetDirectoryName(windows)!);
        // The file starts with a UTF-8 byte-order mark and uses CRLF endings, and ReplaceAll must
        // write both back unchanged.
        File.WriteAllBytes(windows, [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("x = 'é'\r\ntotal = x\r\n")]);
        project.Write("notes.md", "the total\n");
        project.Write("total.txt", "nothing here\n");
        // Files under .venv and build are absent from the expected results, so Find leaves these
        // folders out.
        project.Write(".venv/lib/site.py", "total = 0\n");
        project.Write("build/out.py", "total = 0\n");
        // data.bin holds the word total after two zero bytes, yet it is not in the expected
        // results, so binary content is not searched.
        File.WriteAllBytes(Path.Combine(project.Path, "data.bin"), [0, 1, (byte)'t', (byte)'o', (byte)'t', (byte)'a', (byte)'l']);

        var found = WorkspaceSearch.Find(project.Path, "total", new SearchOptions(WholeWord: true));
        // total.txt is listed although its content has no match, because its file name matches;
        // notes.md matches although it is not Python.
        Assert.Equal(["app.py", "notes.md", "src/legacy.py", "total.txt"], found.Select(f => f.RelativePath).Order());
        var appResult = found.Single(f => f.RelativePath == "app.py");
        // Columns are 1-based: in print(total)  # Total, total starts at 7 and Total at 17, and
        // Total counts because MatchCase is off.
        Assert.Equal([(1, 1, 5, "total = 1"), (2, 7, 5, "print(total)  # Total"), (2, 17, 5, "print(total)  # Total")],
            appResult.Matches.Select(m => (m.Line, m.Column, m.Length, m.Preview)));
        Assert.True(found.Single(f => f.RelativePath == "total.txt") is { NameMatches: true, Matches.Count: 0 });

        // With MatchCase on, Include set to *.py and src excluded, only app.py remains, because
        // legacy.py lies under src.
        var pythonOnly = new SearchOptions(MatchCase: true, Include: "*.py", Exclude: "src");
        Assert.Equal(["app.py"], WorkspaceSearch.Find(project.Path, "total", pythonOnly).Select(f => f.RelativePath));

        // $1 puts back the empty group captured with the word boundary, so each lowercase total
        // becomes amount: two in app.py and one in legacy.py, 3 in 2 files.
        var outcome = WorkspaceSearch.ReplaceAll(project.Path, @"total(\b)", "amount$1", new SearchOptions(MatchCase: true, UseRegex: true, Include: "*.py"));
        Assert.Equal((2, 3), (outcome.Files, outcome.Replacements));
        Assert.Equal("amount = 1\nprint(amount)  # Total\n", await File.ReadAllTextAsync(app));
        // The byte-order mark and the CRLF line endings are kept.
        Assert.Equal([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("x = 'é'\r\namount = x\r\n")], await File.ReadAllBytesAsync(windows));
        // .venv stays untouched by ReplaceAll even though its file matches the *.py Include.
        Assert.Equal("total = 0\n", await File.ReadAllTextAsync(Path.Combine(project.Path, ".venv/lib/site.py")));
    }

    [Fact]
    public void ReplaceIsLiteralOutsideRegexModeAndSkipsWhatItCannotWrite()
    {
        using var project = new TempFolder();
        var plain = project.Write("a.py", "cost = 1\n");
        // A lone 0xE9 byte is not valid UTF-8, so latin.txt cannot be rewritten and is reported in
        // Skipped instead.
        File.WriteAllBytes(Path.Combine(project.Path, "latin.txt"), [(byte)'c', (byte)'o', (byte)'s', (byte)'t', 0xE9, (byte)'\n']);

        // Without UseRegex, $0 is inserted as written rather than as the whole match.
        var outcome = WorkspaceSearch.ReplaceAll(project.Path, "cost", "$0 (€)", new SearchOptions());
        Assert.Equal("$0 (€) = 1\n", File.ReadAllText(plain));
        Assert.Equal((1, 1), (outcome.Files, outcome.Replacements));
        Assert.Contains("latin.txt", Assert.Single(outcome.Skipped));

        // An unbalanced parenthesis in regex mode throws from Find instead of returning no
        // results.
        Assert.ThrowsAny<ArgumentException>(() => WorkspaceSearch.Find(project.Path, "(", new SearchOptions(UseRegex: true)));
    }
}
