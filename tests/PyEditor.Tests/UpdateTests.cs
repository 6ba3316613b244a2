/*
 * Feeds hand-built JSON manifests to UpdateFeed.Check and checks when an update is returned, when
 * null is returned and when a FormatException is thrown. Manifest fills in a one-architecture
 * manifest with a version, a URL and a hash.
 */
using PyEditor.Core.Updates;

namespace PyEditor.Tests;

/// <summary>UpdateFeed.Check on manifests as the feed publishes them; the server side is in UpdateServiceTests.</summary>
public sealed class UpdateTests
{
    /// <summary>
    /// The default hash is 64 characters, the length of a hex SHA-256 digest; a non-empty sha
    /// replaces it.
    /// </summary>
    static string Manifest(string version, string url = "https://example.test/PyEditorSetup.exe", string sha = "") =>
        $$"""{"version": "{{version}}", "notes": "Faster start.", "downloads": {"arm64": {"url": "{{url}}", "sha256": "{{(sha.Length > 0 ? sha : new string('a', 64))}}", "size": 1024 } } }""";

    [Fact]
    public void OnlyANewerBuildForThisArchitectureIsOffered()
    {
        var update = UpdateFeed.Check(Manifest("1.2"), new Version(1, 1, 9), "arm64");
        Assert.NotNull(update);
        Assert.Equal((new Version(1, 2), 1024L, "Faster start."), (update.Version, update.Download.Size, update.Notes));
        // Only arm64 is listed, so an x64 check finds nothing.
        Assert.Null(UpdateFeed.Check(Manifest("1.2"), new Version(1, 1, 9), "x64"));
        Assert.Null(UpdateFeed.Check(Manifest("1.2"), new Version(1, 2, 0, 0), "arm64"));
    }

    [Fact]
    public void MalformedManifestsAreErrors()
    {
        var current = new Version(1, 0);
        Assert.Throws<FormatException>(() => UpdateFeed.Check(Manifest("latest"), current, "arm64"));
        // Each case breaks one field: a non-numeric version, an http URL, a three-character hash
        // and a manifest with no version.
        Assert.Throws<FormatException>(() => UpdateFeed.Check(Manifest("2.0", url: "http://example.test/setup.exe"), current, "arm64"));
        Assert.Throws<FormatException>(() => UpdateFeed.Check(Manifest("2.0", sha: "abc"), current, "arm64"));
        Assert.Throws<FormatException>(() => UpdateFeed.Check("""{"downloads": {}}""", current, "arm64"));
    }
}
