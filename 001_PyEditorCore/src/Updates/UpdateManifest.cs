namespace PyEditor.Core.Updates;

/// <summary>
/// The feed's latest.json, read with the default (case-sensitive) JSON names:
/// <c>{"Version": "1.2.0", "Downloads": {"x64": {"Url", "Sha256", "Size"}, ...}, "Notes": "..."}</c>,
/// with downloads keyed by <see cref="UpdateFeed.ArchitectureKey"/>. Missing downloads or notes
/// read as empty, so a release without a build for this PC is simply no update.
/// </summary>
public sealed record UpdateManifest
{
    public string Version { get; init; } = "";

    public Dictionary<string, UpdateDownload> Downloads { get; init; } = new();

    public string Notes { get; init; } = "";
}
