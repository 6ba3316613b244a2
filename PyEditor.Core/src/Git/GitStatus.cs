namespace PyEditor.Core.Git;

/// <summary>
/// The branch line and changed paths of one <c>git status</c>. Branch is null on a detached HEAD
/// and outside a repository; Upstream is null while the branch tracks nothing.
/// </summary>
public sealed record GitStatus(string? Branch, string? Upstream, int Ahead, int Behind, IReadOnlyList<GitFileChange> Changes)
{
    /// <summary>What a workspace shows before the first status, and when Git cannot report one.</summary>
    public static GitStatus Empty { get; } = new(null, null, 0, 0, []);
}
