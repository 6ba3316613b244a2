using System.Text.Json.Serialization;

namespace PyEditor.Core.Updates;

/// <summary>One installer in the update feed: its https address, SHA-256 (hex) and size in bytes.</summary>
public sealed record UpdateDownload(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);
