using System.Text.Json.Serialization;

namespace PyEditor.Core.Python;

/// <summary>
/// Packages may still be listed when OutdatedError is set; null means no error.
/// </summary>
public sealed record PackageListResult(
    IReadOnlyList<InstalledPackage> Packages,
    string? OutdatedError = null);

/// <summary>
/// One entry of <c>pip list --format=json</c>; the property names are pip's, so the JSON is read as it comes.
/// LatestVersion is only filled by the outdated listing.
/// </summary>
public sealed record InstalledPackage(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("latest_version")] string? LatestVersion = null)
{
    public bool IsOutdated => LatestVersion is not null && LatestVersion != Version;
}
