namespace PyEditor.Core.History;

/// <summary>One earlier version of a file: the hash names its stored text, SavedAt is when it was replaced.</summary>
public sealed record LocalHistorySnapshot(string ContentHash, DateTimeOffset SavedAt);
