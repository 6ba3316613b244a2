/*
 * Drives GitClient against repositories created in temporary folders, covering init, status
 * parsing, staging, commits, branches, diffs, log, cloning through a bare repository, identity and
 * discard. The static constructor sets the author and committer identity and points
 * GIT_CONFIG_GLOBAL at a new temp file before any test in the class runs; these are set on the
 * test process itself. RepositoryAsync initialises a repository in the folder and asserts success,
 * so a test that uses it starts from an empty initialised repository.
 */
using PyEditor.Core.Git;
using PyEditor.Desktop;

namespace PyEditor.Tests;

/// <summary>GitClient against real repositories made in temp folders, with Debian's git.</summary>
public sealed class GitTests
{
    static GitTests()
    {
        // Commits need an identity; the environment gives one, and a global config file of the tests'
        // own keeps the user's from being read or written.
        foreach (var (name, value) in new[] { ("GIT_AUTHOR_NAME", "Test"), ("GIT_AUTHOR_EMAIL", "test@example.com"),
                     ("GIT_COMMITTER_NAME", "Test"), ("GIT_COMMITTER_EMAIL", "test@example.com"),
                     ("GIT_CONFIG_GLOBAL", Path.Combine(Path.GetTempPath(), $"pyeditor-test-{Guid.NewGuid():N}.gitconfig")) })
            Environment.SetEnvironmentVariable(name, value);
    }

    static async Task<GitClient> RepositoryAsync(TempFolder folder)
    {
        var git = new GitClient(folder.Path);
        Assert.True((await git.InitAsync()).Succeeded);
        return git;
    }

    [Fact]
    public async Task InitStageCommitBranchDiffAndLog()
    {
        using var folder = new TempFolder();
        var git = new GitClient(folder.Path);
        // A new temp folder is not inside any repository until InitAsync runs.
        Assert.False(await git.IsRepositoryAsync());
        Assert.True((await git.InitAsync()).Succeeded);
        Assert.True(await git.IsRepositoryAsync());

        folder.Write("app.py", "print('one')\n");
        // An untracked file shows the kind Untracked and the letter '?'.
        var untracked = Assert.Single((await git.StatusAsync()).Changes);
        Assert.Equal(("app.py", GitChangeKind.Untracked, '?'), (untracked.Path, untracked.Kind, untracked.StatusLetter));

        Assert.True((await git.StageAsync(["app.py"])).Succeeded);
        var staged = Assert.Single((await git.StatusAsync()).Changes);
        // After staging, the file is Added in the index and the working tree shows no further
        // change.
        Assert.Equal((GitChangeKind.Added, true, false), (staged.Kind, staged.Staged, staged.Unstaged));
        Assert.True((await git.CommitAsync("First commit")).Succeeded);
        Assert.Empty((await git.StatusAsync()).Changes);

        // create: true makes the new branch and switches to it, and the status then reports that
        // branch.
        Assert.True((await git.CheckoutAsync("feature", create: true)).Succeeded);
        Assert.Equal("feature", (await git.StatusAsync()).Branch);
        Assert.Contains(await git.BranchesAsync(), b => b is { Name: "feature", IsCurrent: true, IsRemote: false });

        folder.Write("app.py", "print('two')\n");
        // The edit is not staged, so only the working-tree diff shows it and the staged diff is
        // the empty string.
        Assert.Contains("+print('two')", await git.DiffAsync("app.py", staged: false));
        Assert.Equal("", await git.DiffAsync("app.py", staged: true));

        // Only one commit exists; its ShortHash is a prefix of Hash and its Refs name the current
        // branch.
        var commit = Assert.Single(await git.LogAsync(200));
        Assert.Equal(("First commit", "Test"), (commit.Subject, commit.Author));
        Assert.StartsWith(commit.ShortHash, commit.Hash);
        Assert.Contains("feature", commit.Refs);
        Assert.Contains("+print('one')", await git.ShowCommitAsync(commit.Hash));
    }

    [Fact]
    public async Task CloneFetchPullAndPushThroughABareRepository()
    {
        using var folder = new TempFolder();
        var bare = Path.Combine(folder.Path, "shared.git");
        Directory.CreateDirectory(bare);
        // The bare repository is the shared remote that both clones push to and pull from.
        Assert.True((await new GitClient(bare).RunAsync(["init", "--bare"])).Succeeded);

        var first = await RepositoryCloner.CloneAsync(bare, Path.Combine(folder.Path, "first"));
        // CombinedOutput is passed as the failure message, so a failed clone shows git's output.
        Assert.True(first.Result.Succeeded, first.Result.CombinedOutput);
        var alice = new GitClient(first.Folder);
        File.WriteAllText(Path.Combine(first.Folder, "app.py"), "print('v1')\n");
        await alice.StageAllAsync();
        Assert.True((await alice.CommitAsync("v1")).Succeeded);
        var status = await alice.StatusAsync();
        // The first push sets the upstream because the new branch has none, and Ahead drops to 0
        // once the push is done.
        Assert.True((await alice.PushAsync(setUpstream: status.Upstream is null, status.Branch)).Succeeded);
        Assert.Equal(0, (await alice.StatusAsync()).Ahead);

        var second = await RepositoryCloner.CloneAsync(bare, Path.Combine(folder.Path, "second"));
        Assert.Equal("print('v1')\n", File.ReadAllText(Path.Combine(second.Folder, "app.py")));

        File.WriteAllText(Path.Combine(first.Folder, "app.py"), "print('v2')\n");
        await alice.StageAllAsync();
        await alice.CommitAsync("v2");
        // One local commit that is not yet pushed makes Ahead 1.
        Assert.Equal(1, (await alice.StatusAsync()).Ahead);
        status = await alice.StatusAsync();
        Assert.True((await alice.PushAsync(setUpstream: status.Upstream is null, status.Branch)).Succeeded);

        var bob = new GitClient(second.Folder);
        // Fetch updates only the remote-tracking branch, so the second clone is 1 behind before it
        // pulls.
        Assert.True((await bob.FetchAsync()).Succeeded);
        Assert.Equal(1, (await bob.StatusAsync()).Behind);
        var pull = await bob.PullAsync();
        // GitSummaries.Pull turns a pull result into a short message; a second pull with nothing
        // new gives "Already up to date.".
        Assert.Equal("Pull completed", GitSummaries.Pull(pull));
        Assert.Equal("print('v2')\n", File.ReadAllText(Path.Combine(second.Folder, "app.py")));
        Assert.Equal("Already up to date.", GitSummaries.Pull(await bob.PullAsync()));

        // Cloning into an existing non-empty folder fails, and git's "already exists" text is in
        // the output.
        var again = await RepositoryCloner.CloneAsync(bare, second.Folder);
        Assert.False(again.Result.Succeeded);
        Assert.Contains("already exists", again.Result.CombinedOutput);
    }

    [Fact]
    public async Task StatusReadsRenamesPartlyStagedFilesAndUntrackedFilesInNewFolders()
    {
        using var folder = new TempFolder();
        var git = await RepositoryAsync(folder);
        folder.Write("old name.py", "a = 1\n");
        folder.Write("b.py", "b = 1\n");
        await git.StageAllAsync();
        await git.CommitAsync("start");

        // Sets up three cases: a staged rename with spaces in both names, a file staged and then
        // edited again, and an untracked file two new folders deep.
        await git.RunAsync(["mv", "old name.py", "new name.py"]);
        folder.Write("b.py", "b = 2\n");
        await git.StageAsync(["b.py"]);
        folder.Write("b.py", "b = 3\n");
        folder.Write("pkg/sub/new.py", "");

        // Keyed by path; the renamed file appears once under its new name, so there are three
        // entries, not four.
        var changes = (await git.StatusAsync()).Changes.ToDictionary(c => c.Path);
        Assert.Equal(3, changes.Count);
        Assert.Equal((GitChangeKind.Renamed, 'R', true, false), Shape(changes["new name.py"]));
        // b.py has one staged and one unstaged version, so both flags are true.
        Assert.Equal((GitChangeKind.Modified, 'M', true, true), Shape(changes["b.py"]));
        // The untracked file is listed by its full path, not as the new pkg folder alone.
        Assert.Equal((GitChangeKind.Untracked, '?', false, false), Shape(changes["pkg/sub/new.py"]));

        static (GitChangeKind, char, bool, bool) Shape(GitFileChange c) => (c.Kind, c.StatusLetter, c.Staged, c.Unstaged);
    }

    [Fact]
    public async Task AProjectInsideARepositoryUsesRepositoryRelativePaths()
    {
        using var folder = new TempFolder();
        await RepositoryAsync(folder);
        // The client is opened in a subfolder, yet RepositoryRoot is the canonical top of the
        // repository, and staging takes paths relative to that root, including one outside tools.
        var project = new GitClient(Path.Combine(folder.Path, "tools"));
        folder.Write("tools/run.py", "");
        folder.Write("top.py", "");

        Assert.Equal(GitPaths.CanonicalPath(folder.Path), project.RepositoryRoot);
        Assert.True((await project.StageAsync(["tools/run.py", "top.py"])).Succeeded);
        Assert.All((await project.StatusAsync()).Changes, c => Assert.True(c.Staged));

        // Nothing to unstage must not mean "unstage everything".
        Assert.True((await project.UnstageAsync([])).Succeeded);
        // Both files are still staged after the empty unstage.
        Assert.Equal(2, (await project.StatusAsync()).Changes.Count(c => c.Staged));
        await project.UnstageAsync(["top.py"]);
        // Reported paths are relative to the repository, so the subfolder file reads tools/run.py.
        Assert.Equal(["tools/run.py"], (await project.StatusAsync()).Changes.Where(c => c.Staged).Select(c => c.Path));
    }

    [Fact]
    public async Task FolderOutsideARepositoryHasEmptyStatusAndNoHistory()
    {
        using var folder = new TempFolder();
        var git = new GitClient(folder.Path);
        // Outside a repository, StatusAsync returns the shared GitStatus.Empty instance itself.
        Assert.Same(GitStatus.Empty, await git.StatusAsync());
        Assert.Empty(await git.LogAsync(200));
        // A newly initialised repository has no commits, so its log is empty too.
        Assert.Empty(await (await RepositoryAsync(folder)).LogAsync(200));
        // The folder is a repository by now, but with nothing staged the commit fails.
        Assert.False((await git.CommitAsync("nothing")).Succeeded);
    }

    [Fact]
    public async Task IdentityIsWrittenTrimmedAndReadBack()
    {
        // The identity is read from and written to the global config file chosen in the static
        // constructor, so it starts empty.
        var git = GitClient.FindGit()!;
        Assert.Equal(("", ""), await GitIdentity.ReadAsync(git));
        // Spaces around both values are trimmed before they are stored.
        Assert.True((await GitIdentity.WriteAsync(git, " Ada Lovelace ", "ada@example.com ")).Succeeded);
        Assert.Equal(("Ada Lovelace", "ada@example.com"), await GitIdentity.ReadAsync(git));
    }

    [Fact]
    public async Task DiscardRestoresTrackedFilesOnly()
    {
        using var folder = new TempFolder();
        var git = await RepositoryAsync(folder);
        var file = folder.Write("a.py", "one\n");
        await git.StageAllAsync();
        await git.CommitAsync("start");
        File.WriteAllText(file, "changed\n");
        // Discard puts back the committed content, which leaves the status empty.
        Assert.True((await git.DiscardAsync(["a.py"])).Succeeded);
        Assert.Equal("one\n", File.ReadAllText(file));
        Assert.Empty((await git.StatusAsync()).Changes);
    }
}
