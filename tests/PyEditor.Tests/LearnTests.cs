/*
 * Loads the learn catalog that ships with the app and checks that every item kind is present, each
 * with an existing source and a summary, then copies a starter into a Projects folder twice. The
 * second test covers how folder names become titles, and that a folder with no project summary
 * gives null.
 */
using PyEditor.Core.Learn;
using PyEditor.Core.Projects;

namespace PyEditor.Tests;

/// <summary>The learn content the build puts next to the app, read the way the Learn panel reads it.</summary>
public sealed class LearnTests
{
    [Fact]
    public void CatalogListsShippedContentAndStartersCopyIntoNewProjects()
    {
        using var folder = new TempFolder();
        var items = LearnCatalog.Load(new AppPaths(folder.Path));
        foreach (var kind in Enum.GetValues<LearnItemKind>())
            Assert.Contains(items, i => i.Kind == kind);
        Assert.All(items, i => Assert.True(File.Exists(i.SourcePath) || Directory.Exists(i.SourcePath), i.SourcePath));
        Assert.All(items, i => Assert.NotEqual("", i.Summary));

        var starter = items.First(i => i.Kind == LearnItemKind.Starter);
        var projects = Path.Combine(folder.Path, "Projects");
        // Copying the same starter twice gives two different folders, so the copies do not
        // collide, while both keep the starter's title and summary.
        var first = LearnCatalog.CopyStarterProject(starter, projects);
        var second = LearnCatalog.CopyStarterProject(starter, projects);
        Assert.NotEqual(first, second);
        Assert.True(File.Exists(Path.Combine(first, "main.py")));
        Assert.Equal(starter.Summary, LearnCatalog.ProjectSummary(second));
        Assert.Equal(starter.Title, LearnCatalog.Title(Path.GetFileName(first)));
    }

    [Fact]
    public void TitlesDropOrderingNumbersAndSeparators()
    {
        // A leading number and underscore are dropped and hyphens become spaces with capitals, but
        // a name that is only a number is kept.
        Assert.Equal("Hello World", LearnCatalog.Title("01_hello-world"));
        Assert.Equal("Data Pipeline", LearnCatalog.Title("data pipeline"));
        Assert.Equal("42", LearnCatalog.Title("42"));
        using var folder = new TempFolder();
        Assert.Null(LearnCatalog.ProjectSummary(folder.Path));
    }
}
