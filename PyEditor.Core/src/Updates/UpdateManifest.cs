using System.Text.Json.Serialization;

namespace PyEditor.Core.Updates;

/// <summary>
/// The feed's latest.json: <c>{"version": "1.2.0", "downloads": {"x64": {"url", "sha256", "size"},
/// ...}, "notes": "..."}</c>, with downloads keyed by <see cref="UpdateFeed.ArchitectureKey"/>.
/// Missing downloads or notes read as empty, so a release without a build for this PC is simply no
/// update.
/// </summary>
public sealed record UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("downloads")]
    public Dictionary<string, UpdateDownload> Downloads { get; init; } = new();

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = "";
}
