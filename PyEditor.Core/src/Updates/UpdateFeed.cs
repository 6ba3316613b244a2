/*
 * Checks a JSON release manifest for a newer build matching the running processor architecture,
 * then downloads its installer with an integrity check. CheckAsync fetches the feed text and hands
 * it to Check, which parses it, compares normalized versions, picks the download keyed by
 * architecture, and requires an https URL and a 64-character hash. DownloadAsync streams that
 * download to disk, reporting fractional progress, then recomputes SHA-256 over the written file.
 * On a mismatch it deletes the file and throws, so a returned path names a file whose hash
 * matched.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using PyEditor.Core.Localization;

namespace PyEditor.Core.Updates;

/// <summary>A published release.</summary>
public sealed record AvailableUpdate(Version Version, UpdateDownload Download, string Notes);

public static class UpdateFeed
{
    public static Uri DefaultFeed { get; } = new("https://releases.example/windows/latest.json");

    public static string CurrentArchitecture => ArchitectureKey(RuntimeInformation.ProcessArchitecture);

    /// <summary>
    /// Any processor other than the three listed falls back to the x64 key.
    /// </summary>
    public static string ArchitectureKey(Architecture architecture) => architecture switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        _ => "x64"
    };

    /// <summary>
    /// Compares versions with their components normalized (0.14.30 -> 0.14.30.0) and returns the
    /// update only when it is strictly newer and belongs to this machine's architecture. A missing
    /// download yields no update; malformed fields are errors rather than being ignored.
    /// </summary>
    public static AvailableUpdate? Check(string manifestJson, Version current, string architecture)
    {
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestJson)
                       ?? throw new FormatException(AppText.T("The update feed is empty.", null));
        if (!Version.TryParse(manifest.Version, out var latest))
            throw new FormatException(AppText.F($"The update feed has an invalid version: {manifest.Version}", null));

        if (Normalize(latest) <= Normalize(current))
            return null;

        // An architecture absent from the manifest is not an error; it just means there is nothing
        // to install.
        if (!manifest.Downloads.TryGetValue(architecture, out var download))
            return null;

        if (!Uri.TryCreate(download.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new FormatException(AppText.T("Update downloads must use https.", null));
        // Only the length is checked here. The digest itself is compared after the download.
        if (download.Sha256.Length != 64)
            throw new FormatException(AppText.T("The update feed has an invalid SHA-256.", null));

        return new AvailableUpdate(latest, download, manifest.Notes);
    }

    public static async Task<AvailableUpdate?> CheckAsync(HttpClient http, Uri feed, Version current,
        CancellationToken cancellationToken = default)
    {
        var json = await http.GetStringAsync(feed, cancellationToken);
        return Check(json, current, CurrentArchitecture);
    }

    /// <summary>Downloads the installer into <paramref name="directory"/> and verifies its SHA-256 before returning.</summary>
    public static async Task<string> DownloadAsync(HttpClient http, AvailableUpdate update, string directory,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        // The installer keeps the file name from the URL path. File.Create overwrites an earlier
        // file of the same name.
        var target = Path.Combine(directory, Path.GetFileName(new Uri(update.Download.Url).LocalPath));

        // Completing at the headers lets the body stream through the 81,920-byte buffer instead of
        // being buffered whole.
        using (var response = await http.GetAsync(update.Download.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            // The manifest size stands in when the server sends no Content-Length. If neither is
            // available, the total is 0 and no progress is reported.
            var total = response.Content.Headers.ContentLength ?? update.Download.Size;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var file = File.Create(target);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                if (total > 0) progress?.Report((double)received / total);
            }
        }

        // Hashing starts only after the write block above has disposed the file, so every written
        // byte is included.
        string actual;
        await using (var stream = File.OpenRead(target))
        {
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
        }
        // Lowercasing both sides makes the comparison ignore the case of the published hex digest.
        if (actual != update.Download.Sha256.ToLowerInvariant())
        {
            File.Delete(target);
            throw new InvalidDataException(AppText.T("The downloaded installer does not match the published checksum, so it was discarded.", null));
        }
        return target;
    }

    static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
