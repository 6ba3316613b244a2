namespace PyEditor.Core.Git;

/// <summary>One entry of the history list. Refs is Git's decoration text ("HEAD -> main, origin/main"), empty when none.</summary>
public sealed record GitCommit(string Hash, string ShortHash, string Author, DateTimeOffset Date, string Subject, string Refs);
