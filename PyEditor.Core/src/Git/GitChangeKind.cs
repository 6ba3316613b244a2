namespace PyEditor.Core.Git;

/// <summary>What happened to a file, read from the index column when it is set and from the work tree otherwise.</summary>
public enum GitChangeKind
{
    Modified,
    Added,
    Deleted,
    Renamed,
    Copied,
    Unmerged,
    Untracked,
}
