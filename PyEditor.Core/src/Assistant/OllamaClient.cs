namespace PyEditor.Core.Assistant;

using System.Text.Json;
using System.Text.Json.Serialization;
using PyEditor.Core.Localization;

/// <summary>One installed Ollama model.</summary>
/// <param name="Name">Model Name.</param>
/// <param name="ModifiedAt">Modified At.</param>
/// <param name="Size">Size.</param>
/// <param name="Digest">Digest.</param>
/// <param name="Details">Details.</param>
public sealed record OllamaModel(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("modified_at")] string ModifiedAt,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("digest")] string Digest,
    [property: JsonPropertyName("details")] OllamaModelDetails Details)
{
    /// <summary>
    /// Values up to 1 GiB show whole MB, and larger ones show GB with up to two decimals. For
    /// example, 734003200 gives "700 MB" and 4294967296 gives "4 GB". A size of zero or less gives
    /// an empty string.
    /// </summary>
    public string SizeText => Size <= 0 ? ""
        : Size < 1024L * 1024 * 1024 ? AppText.F($"{Size / 1048576.0:0} MB")
        : AppText.F($"{Size / 1073741824.0:0.##} GB");
}

/// <param name="Format">Format.</param>
/// <param name="Family">Family.</param>
/// <param name="ParameterSize">ParameterSize.</param>
/// <param name="QuantizationLevel">QuantizationLevel.</param>
public sealed record OllamaModelDetails(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("family")] string Family,
    [property: JsonPropertyName("parameter_size")] string ParameterSize,
    [property: JsonPropertyName("quantization_level")] string QuantizationLevel);

/// <summary>One event of the pull progress stream.</summary>
/// <param name="Status">Status.</param>
/// <param name="Completed">Completed.</param>
/// <param name="Total">Total.</param>
public sealed record OllamaPullProgress(string Status, long? Completed, long? Total)
{
    /// <summary>
    /// Null unless both counts are present and total is positive, which avoids a divide by zero.
    /// The result is clamped so an overshooting completed count never exceeds 1. For example, 50 of
    /// 200 gives 0.25.
    /// </summary>
    public double? Fraction => Completed is { } done && Total is { } total && total > 0
        ? Math.Clamp(done / (double)total, 0, 1) : null;
}

/// <summary>
/// Talks to an Ollama instance: the model catalog and the installed
/// models. Every request is a small JSON call; pulling streams progress
/// events and deleting is a single DELETE.
/// </summary>
/// <remarks>
/// Two addresses matter. The local one is where the installed models live
/// and where pulls and deletes go, so the user can keep Ollama on a second
/// machine. The catalog is <c>ollama.com/api/tags</c>: it lists every
/// model that exists, which is what makes a model that is not installed
/// yet findable without the user knowing its name.
/// </remarks>
public sealed class OllamaClient
{
    /// <summary>Where the catalog lives.</summary>
    public static Uri CatalogUri { get; } = new("https://ollama.com/api/tags");

    // Downloads run for minutes, so the client never times out on its own;
    // the caller owns the cancellation token.
    private static readonly HttpClient Shared = new() { Timeout = Timeout.InfiniteTimeSpan };

    private Uri _uri;
    private readonly HttpClient _http;

    /// <param name="baseUri">Base URI.</param>
    /// <param name="http">Optional HTTP client.</param>
    public OllamaClient(Uri baseUri, HttpClient? http = null)
    {
        _uri = baseUri;
        // Without a caller-supplied client, all instances share one static HttpClient with no
        // timeout. Cancellation then comes only from the token.
        _http = http ?? Shared;
    }

    /// <summary>The server's version.</summary>
    /// <param name="cancellationToken">Token used to cancel the operation.</param>
    public async Task<string> VersionAsync(CancellationToken cancellationToken = default) =>
        JsonSerializer.Deserialize<VersionResponse>(
            await GetAsync(new Uri(_uri, "api/version"), cancellationToken))?.Version ?? "";

    /// <summary>The models installed here, ordered by name.</summary>
    /// <param name="cancellationToken">Token used to cancel the operation.</param>
    public async Task<IReadOnlyList<OllamaModel>> ModelsAsync(
        CancellationToken cancellationToken = default) =>
        ParseTags(await GetAsync(new Uri(_uri, "api/tags"), cancellationToken));

    /// <summary>
    /// Every model Ollama serves. The same shape as the installed list, so
    /// the two line up by name.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the operation.</param>
    public async Task<IReadOnlyList<OllamaModel>> CatalogAsync(
        CancellationToken cancellationToken = default) =>
        ParseTags(await GetAsync(CatalogUri, cancellationToken, local: false));

    /// <summary>Reads a /api/tags body.</summary>
    /// <param name="json">The JSON document.</param>
    public static IReadOnlyList<OllamaModel> ParseTags(string json) =>
        (JsonSerializer.Deserialize<TagsResponse>(json)?.Models ?? [])
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Downloads a model, reporting each progress event. Ollama reports the
    /// failure inside the stream rather than in the status code, which is
    /// why this does not just ask for the body as-is.
    /// </summary>
    /// <param name="model">The Ollama model name or tag.</param>
    /// <param name="progress">Progress reporter for incremental updates.</param>
    /// <param name="cancellationToken">Token used to cancel the operation.</param>
    public async Task PullAsync(string model, IProgress<OllamaPullProgress> progress,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any request is built, so a bad name throws ArgumentException
        // without touching the network.
        ValidateName(model);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_uri, "api/pull"))
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { model, stream = true }),
                System.Text.Encoding.UTF8, "application/json"),
        };
        // ResponseHeadersRead hands back the response as soon as headers arrive. That lets
        // progress lines be read while the download is still running, instead of after the whole
        // stream is buffered.
        using var response = await SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        var completed = false;
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // The stream is newline-delimited JSON, so a blank line is skipped rather than passed
            // to JsonDocument.Parse, which would throw on empty input.
            if (line.Length == 0) continue;
            var update = ParsePullEvent(line);
            progress.Report(update);
            if (update.Status == "success") completed = true;
        }
        // The stream can end cleanly without a "success" event, for example when the connection
        // drops mid-download. Without this flag such a pull would look finished.
        if (!completed)
            throw new AssistantProviderException(
                AppText.F($"Ollama stopped before {model} finished downloading."));
    }

    /// <summary>
    /// Reads one line of the pull stream. Ollama reports a failure as an
    /// <c>error</c> key inside the same stream rather than in the status
    /// code, so a line carrying one is a failed pull.
    /// </summary>
    /// <param name="line">One JSON event from the pull stream.</param>
    public static OllamaPullProgress ParsePullEvent(string line)
    {
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        // An "error" key with an empty string is not treated as a failure. Only a non-empty
        // message throws, and it throws before any progress is reported for that line.
        if (root.TryGetProperty("error", out var error)
            && error.GetString() is { Length: > 0 } message)
            throw new AssistantProviderException(message);
        var status = root.TryGetProperty("status", out var s) ? s.GetString()
            : null;
        // A missing property leaves the element at its default (ValueKind Undefined). The Number
        // check below then yields null, so events without byte counts still parse.
        root.TryGetProperty("completed", out var c);
        root.TryGetProperty("total", out var t);
        // A line without "status" falls back to a localized "Downloading", so every reported event
        // carries a non-null status.
        return new OllamaPullProgress(status ?? AppText.T("Downloading"),
            c.ValueKind == JsonValueKind.Number ? c.GetInt64() : null,
            t.ValueKind == JsonValueKind.Number ? t.GetInt64() : null);
    }

    /// <summary>Removes a model and frees its disk. Deleting one that is not installed is an error.</summary>
    /// <param name="model">The Ollama model name or tag.</param>
    /// <param name="cancellationToken">Token used to cancel the operation.</param>
    public async Task DeleteAsync(string model, CancellationToken cancellationToken = default)
    {
        ValidateName(model);
        using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(_uri, "api/delete"))
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { model }), System.Text.Encoding.UTF8, "application/json"),
        };
        // Nothing is read from the body. Disposing the response is all that is needed, and a
        // failure status has already thrown in SendAsync.
        using var _ = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
    }

    /// <summary>
    /// Rejects a name outside the shape every Ollama model name follows:
    /// letters, digits and the separators <c>- . / : _</c>. A name goes into
    /// a request body, and a hostile caller must not be able to stretch it
    /// into control characters or a query string.
    /// </summary>
    /// <exception cref="ArgumentException">Model is not a valid Ollama model name.</exception>
    public static void ValidateName(string model)
    {
        // The name must be non-blank, at most 200 chars and pure ASCII from the allowed set. Null
        // also fails through IsNullOrWhiteSpace, so the message may then embed an empty name.
        if (string.IsNullOrWhiteSpace(model) || model.Length > 200
            || !model.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or ':' or '_'))
            throw new ArgumentException(AppText.F(
                $"\"{model}\" is not a valid Ollama model name."));
    }

    private async Task<string> GetAsync(Uri uri, CancellationToken cancellationToken,
        bool local = true)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await SendAsync(
            request, HttpCompletionOption.ResponseContentRead, cancellationToken, local);
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        HttpCompletionOption option, CancellationToken cancellationToken, bool local = true)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, option, cancellationToken);
        }
        catch (HttpRequestException) when (local)
        {
            throw new AssistantProviderException(
                AppText.T("Ollama is not running. Install it from https://ollama.com/download and start it."));
        }
        // Only a non-success response gets past this point. Its body is read before it is
        // disposed, so the server's own error text reaches the user. The status code is still
        // readable after Dispose because it is not part of the content.
        if (response.IsSuccessStatusCode) return response;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        response.Dispose();
        throw new AssistantProviderException(
            AppText.F($"Ollama returned {(int)response.StatusCode}: {body.Trim()}"));
    }

    private sealed record TagsResponse(
        [property: JsonPropertyName("models")] List<OllamaModel> Models);
    private sealed record VersionResponse(
        [property: JsonPropertyName("version")] string Version);
}
