using System.Globalization;
using PyEditor.Core.Processes;

namespace PyEditor.Core.Git;

/// <summary>
/// The project's view of Git. Every operation runs the installed <c>git</c> program through
/// <see cref="ProcessRunner"/>, so the repository is read exactly as the command line sees it and
/// failures come back as Git's own text in a <see cref="ProcessResult"/>. The root is the project
/// folder; the repository may start there or in a folder above it.
/// </summary>
public sealed class GitClient(string root)
{
    public bool IsAvailable => FindGit() is not null;

    /// <summary>
    /// The folder Git treats as the top of the work tree: the nearest folder at or above the
    /// project that holds a .git entry (a folder, or a file for worktrees and submodules). It is
    /// looked up on every read so a repository created after the project opened is found, and it is
    /// canonical like the paths the project tree compares it with. Outside a repository it is the
    /// project folder.
    /// </summary>
    public string RepositoryRoot
    {
        get
        {
            var start = GitPaths.CanonicalPath(root);
            for (string? folder = start; folder is not null; folder = Path.GetDirectoryName(folder))
            {
                var marker = Path.Combine(folder, ".git");
                if (Directory.Exists(marker) || File.Exists(marker))
                    return folder;
            }
            return start;
        }
    }

    /// <summary>
    /// The git program on PATH, or else where Git for Windows installs it; null when Git is not
    /// installed. It is not cached, so installing Git while the app runs is noticed.
    /// </summary>
    public static string? FindGit() => FindProgram("git", Path.Combine("Git", "cmd"));

    /// <summary>
    /// A program on PATH, or else in its Windows installer's folder under Program Files. The GitHub
    /// CLI is found the same way.
    /// </summary>
    internal static string? FindProgram(string name, string programFilesFolder)
    {
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder.Trim('"'), file))
            .FirstOrDefault(File.Exists);
        if (onPath is not null || !OperatingSystem.IsWindows())
            return onPath;
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), programFilesFolder, file);
        return File.Exists(installed) ? installed : null;
    }

    public async Task<bool> IsRepositoryAsync()
    {
        var result = await RunIn(root, ["rev-parse", "--is-inside-work-tree"]);
        return result.Succeeded && result.StandardOutput.Trim() == "true";
    }

    /// <summary>
    /// Reads the branch line and every changed path with <c>--porcelain=v2</c>, whose layout is
    /// stable across Git versions and languages. Untracked folders are expanded into their files so
    /// each one can be opened and staged. Any failure, such as a folder that is not a repository,
    /// gives <see cref="GitStatus.Empty"/>.
    /// </summary>
    public async Task<GitStatus> StatusAsync()
    {
        // --no-optional-locks keeps this background refresh from taking index.lock while the user
        // stages or commits.
        var result = await RunAsync(["--no-optional-locks", "status", "--porcelain=v2", "--branch", "--untracked-files=all", "-z"]);
        return result.Succeeded ? ParseStatus(result.StandardOutput) : GitStatus.Empty;
    }

    /// <summary>
    /// Parses <c>git status --porcelain=v2 --branch -z</c> output. The index column decides the
    /// kind and letter when it is set, else the work-tree column; conflicts are marked '!' and
    /// untracked files '?', the letters the project tree's markers use.
    /// </summary>
    private static GitStatus ParseStatus(string output)
    {
        string? branch = null, upstream = null;
        int ahead = 0, behind = 0;
        var changes = new List<GitFileChange>();
        var entries = output.Split('\0');
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            if (entry.StartsWith("# branch.head ", StringComparison.Ordinal))
            {
                var head = entry["# branch.head ".Length..];
                branch = head == "(detached)" ? null : head;
            }
            else if (entry.StartsWith("# branch.upstream ", StringComparison.Ordinal))
                upstream = entry["# branch.upstream ".Length..];
            else if (entry.StartsWith("# branch.ab ", StringComparison.Ordinal))
            {
                // "# branch.ab +2 -1": two commits to push, one to pull.
                var counts = entry["# branch.ab ".Length..].Split(' ');
                ahead = int.Parse(counts[0].TrimStart('+'), CultureInfo.InvariantCulture);
                behind = int.Parse(counts[1].TrimStart('-'), CultureInfo.InvariantCulture);
            }
            else if (entry.StartsWith("1 ", StringComparison.Ordinal))
                changes.Add(Ordinary(entry.Split(' ', 9)));
            else if (entry.StartsWith("2 ", StringComparison.Ordinal))
            {
                changes.Add(Ordinary(entry.Split(' ', 10)));
                // A rename or copy is followed by its original path as a separate entry.
                i++;
            }
            else if (entry.StartsWith("u ", StringComparison.Ordinal))
                changes.Add(new GitFileChange(entry.Split(' ', 11)[10], GitChangeKind.Unmerged, '!', false, true));
            else if (entry.StartsWith("? ", StringComparison.Ordinal))
                changes.Add(new GitFileChange(entry[2..], GitChangeKind.Untracked, '?', false, false));
        }
        return new GitStatus(branch, upstream, ahead, behind, changes);

        static GitFileChange Ordinary(string[] fields)
        {
            // fields[1] is "XY": X for the index, Y for the work tree, '.' for unchanged.
            char index = fields[1][0], workTree = fields[1][1];
            var letter = index != '.' ? index : workTree;
            var kind = letter switch
            {
                'A' => GitChangeKind.Added,
                'D' => GitChangeKind.Deleted,
                'R' => GitChangeKind.Renamed,
                'C' => GitChangeKind.Copied,
                _ => GitChangeKind.Modified,
            };
            return new GitFileChange(fields[^1], kind, letter, index != '.', workTree != '.');
        }
    }

    /// <summary>Local branches first, then remote-tracking ones; a remote's symbolic HEAD is left out.</summary>
    public async Task<IReadOnlyList<GitBranch>> BranchesAsync()
    {
        var result = await RunAsync(["for-each-ref", "--format=%(HEAD)%09%(refname)%09%(refname:short)", "refs/heads", "refs/remotes"]);
        if (!result.Succeeded)
            return [];
        return result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t'))
            .Where(fields => fields.Length == 3 && !fields[1].EndsWith("/HEAD", StringComparison.Ordinal))
            .Select(fields => new GitBranch(fields[2], fields[1].StartsWith("refs/remotes/", StringComparison.Ordinal), fields[0] == "*"))
            .ToList();
    }

    /// <summary>The newest <paramref name="count"/> commits of HEAD; empty before the first commit.</summary>
    public async Task<IReadOnlyList<GitCommit>> LogAsync(int count)
    {
        // Unit and record separators cannot occur in names or subjects, so fields split safely.
        var result = await RunAsync(["log", "-n", count.ToString(CultureInfo.InvariantCulture), "--format=%H%x1f%h%x1f%an%x1f%aI%x1f%s%x1f%D%x1e"]);
        if (!result.Succeeded)
            return [];
        return result.StandardOutput.Split('\x1e')
            .Select(record => record.Trim('\n', '\r').Split('\x1f'))
            .Where(fields => fields.Length == 6)
            .Select(fields => new GitCommit(fields[0], fields[1], fields[2],
                DateTimeOffset.Parse(fields[3], CultureInfo.InvariantCulture), fields[4], fields[5]))
            .ToList();
    }

    /// <summary>The unstaged (or, with <paramref name="staged"/>, the staged) diff of one repository-relative path; Git's error text when it fails.</summary>
    public async Task<string> DiffAsync(string path, bool staged)
    {
        var result = await RunAsync(staged ? ["diff", "--cached", "--", path] : ["diff", "--", path]);
        return result.Succeeded ? result.StandardOutput : result.CombinedOutput;
    }

    public async Task<string> ShowCommitAsync(string hash)
    {
        var result = await RunAsync(["show", hash, "--"]);
        return result.Succeeded ? result.StandardOutput : result.CombinedOutput;
    }

    /// <summary>Switches to a branch; a remote branch name without its remote creates the tracking branch.</summary>
    public Task<ProcessResult> CheckoutAsync(string branch, bool create = false) =>
        RunAsync(create ? ["checkout", "-b", branch] : ["checkout", branch]);

    public Task<ProcessResult> StageAsync(IEnumerable<string> paths) => WithPaths(["add"], paths);

    /// <summary>Takes paths out of the index again; this also works before the first commit.</summary>
    public Task<ProcessResult> UnstageAsync(IEnumerable<string> paths) => WithPaths(["reset", "-q"], paths);

    /// <summary>Puts the work-tree copies of tracked paths back to their staged content.</summary>
    public Task<ProcessResult> DiscardAsync(IEnumerable<string> paths) => WithPaths(["restore"], paths);

    /// <summary>Stages every change of the repository, new and deleted files included.</summary>
    public Task<ProcessResult> StageAllAsync() => RunAsync(["add", "--all"]);

    public Task<ProcessResult> CommitAsync(string message, bool amend = false) =>
        RunAsync(amend ? ["commit", "--amend", "-m", message] : ["commit", "-m", message]);

    public Task<ProcessResult> FetchAsync() => RunAsync(["fetch"]);

    public Task<ProcessResult> PullAsync() => RunAsync(["pull"]);

    /// <summary>
    /// Pushes the current branch. A branch that tracks nothing yet is pushed to origin and set to
    /// track it, so later status lines show ahead and behind counts.
    /// </summary>
    public Task<ProcessResult> PushAsync(bool setUpstream, string? branch) =>
        RunAsync(setUpstream && branch is not null ? ["push", "-u", "origin", branch] : ["push"]);

    /// <summary>Creates a repository in the project folder itself, even when a folder above it is one.</summary>
    public Task<ProcessResult> InitAsync() => RunIn(root, ["init"]);

    /// <summary>Runs any git command at the top of the work tree, where repository-relative paths resolve.</summary>
    public Task<ProcessResult> RunAsync(IEnumerable<string> arguments) => RunIn(RepositoryRoot, arguments);

    /// <summary>
    /// Paths go to Git on standard input rather than the command line, so staging thousands of
    /// files cannot exceed Windows' command-line length. No paths means nothing to do: an empty
    /// list must not become "every path".
    /// </summary>
    private Task<ProcessResult> WithPaths(string[] command, IEnumerable<string> paths)
    {
        var list = paths.ToList();
        if (list.Count == 0)
            return Task.FromResult(new ProcessResult(0, "", "", false, false));
        return RunIn(RepositoryRoot, [.. command, "--pathspec-from-file=-", "--pathspec-file-nul"], string.Join('\0', list));
    }

    private static Task<ProcessResult> RunIn(string folder, IEnumerable<string> arguments, string? input = null) =>
        // Without Git the runner reports that "git" could not start, which the panels show as is.
        ProcessRunner.RunAsync(new ProcessCommand(FindGit() ?? "git", arguments.ToList())
        {
            WorkingDirectory = folder,
            StandardInput = input,
        });
}
