/*
 * Checks LocalHistoryStore, which keeps saved versions of project files in a history folder kept
 * apart from the project. Each call takes the file path and the project root; snapshots are listed
 * for that pair and their text is read back by content hash. The tests cover newest-first order,
 * the size limit, and history following renamed files and moved folders.
 */
using PyEditor.Core.History;

namespace PyEditor.Tests;

/// <summary>The local history store that AppServices.History holds, on a project in a temp folder.</summary>
public sealed class HistoryTests
{
    [Fact]
    public void RecordedVersionsAreListedNewestFirstAndRestoredByHash()
    {
        using var folder = new TempFolder();
        var store = new LocalHistoryStore(Path.Combine(folder.Path, "History"));
        var root = Path.Combine(folder.Path, "project");
        var file = folder.Write("project/src/app.py", "");

        store.Record("version one\n", file, root);
        // The short sleep keeps the two SavedAt values apart, so the newest-first order can be
        // asserted.
        Thread.Sleep(5);
        // The non-ASCII character checks that the text comes back unchanged.
        store.Record("version two ü\n", file, root);

        var snapshots = store.Snapshots(file, root);
        Assert.Equal(2, snapshots.Count);
        Assert.True(snapshots[0].SavedAt > snapshots[1].SavedAt);
        Assert.Equal("version two ü\n", store.Content(snapshots[0].ContentHash, file, root));
        Assert.Equal("version one\n", store.Content(snapshots[1].ContentHash, file, root));
        Assert.Empty(store.Snapshots(folder.Write("project/other.py", ""), root));
    }

    [Fact]
    public void TextOverTheLimitIsNotRecorded()
    {
        using var folder = new TempFolder();
        var store = new LocalHistoryStore(Path.Combine(folder.Path, "History"));
        var file = folder.Write("big.csv", "");
        // The limit counts bytes, and 'x' is one byte, so one over the limit is dropped and
        // exactly the limit is kept.
        store.Record(new string('x', store.MaximumSnapshotBytes + 1), file, folder.Path);
        Assert.Empty(store.Snapshots(file, folder.Path));
        store.Record(new string('x', store.MaximumSnapshotBytes), file, folder.Path);
        Assert.Single(store.Snapshots(file, folder.Path));
    }

    [Fact]
    public void HistoryFollowsRenamedFilesAndMovedFolders()
    {
        using var folder = new TempFolder();
        var store = new LocalHistoryStore(Path.Combine(folder.Path, "History"));
        var root = folder.Path;
        string P(string relative) => Path.Combine(root, relative);

        // These paths are only combined and never written, so Record works here without the files
        // existing.
        store.Record("a\n", P("src/a.py"), root);
        // After the move the history sits only under the new path, and its content is read by the
        // same hash.
        store.MoveHistory(P("src/a.py"), P("src/b.py"), root);
        Assert.Empty(store.Snapshots(P("src/a.py"), root));
        var moved = Assert.Single(store.Snapshots(P("src/b.py"), root));
        Assert.Equal("a\n", store.Content(moved.ContentHash, P("src/b.py"), root));

        // Moving the folder takes its files' history along, next to history already at the target.
        store.Record("old lib\n", P("lib/b.py"), root);
        // lib/b.py already has one snapshot, and the moved src/b.py history joins it, giving two.
        store.MoveHistory(P("src"), P("lib"), root);
        Assert.Equal(2, store.Snapshots(P("lib/b.py"), root).Count);
        // The hash alone no longer finds the content under the old path.
        Assert.Throws<FileNotFoundException>(() => store.Content(moved.ContentHash, P("src/b.py"), root));
    }
}
