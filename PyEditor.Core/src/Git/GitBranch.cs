namespace PyEditor.Core.Git;

/// <summary>A local branch, or a remote-tracking one such as "origin/dev" (IsRemote).</summary>
public sealed record GitBranch(string Name, bool IsRemote, bool IsCurrent);
