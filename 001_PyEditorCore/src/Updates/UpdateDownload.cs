namespace PyEditor.Core.Updates;

/// <summary>One installer in the update feed: its https address, SHA-256 (hex) and size in bytes.</summary>
public sealed record UpdateDownload(string Url, string Sha256, long Size);
