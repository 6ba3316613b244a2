/*
 * Streams chat replies from, and lists models of, either Google Gemini or Anthropic Claude over
 * their HTTP APIs, with the provider id given at construction choosing URLs, headers and JSON
 * shapes in every method. The API key is read through a delegate each time a request is
 * authenticated. StreamChatAsync builds the provider-specific request, authenticates it, reads the
 * server-sent event lines and hands each data payload to ParseEvent, yielding the text fragments
 * it returns.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PyEditor.Core.Localization;
using PyEditor.Core.Settings;

namespace PyEditor.Core.Assistant;

sealed class CloudProvider : IAssistantProvider
{
    private readonly AssistantProviderId _id;
    /// <summary>
    /// Called on each request; a null or empty result makes the request throw before anything is
    /// sent.
    /// </summary>
    private readonly Func<string?> _apiKey;
    private readonly HttpClient _http;
    public CloudProvider(AssistantProviderId id, Func<string?> apiKey, HttpClient http)
    { _id = id; _apiKey = apiKey; _http = http; }

    public AssistantProviderId Id => _id;
    /// <summary>
    /// Any id other than Gemini is treated as Anthropic here and in every other branch of this
    /// class.
    /// </summary>
    public string DisplayName => _id == AssistantProviderId.Gemini ? "Google Gemini" : "Anthropic Claude";
    public string PrivacyNote => AppText.F($"Requests and enabled context are sent to {DisplayName} with your API key.");
    public bool RequiresApiKey => true;

    private string RequiredKey()
    {
        var key = _apiKey();
        if (string.IsNullOrEmpty(key)) throw new AssistantProviderException(AppText.F($"Add your {DisplayName} API key in Settings > AI Assistant."));
        return key!;
    }
    private void Authenticate(HttpRequestMessage request)
    {
        var key = RequiredKey();
        // Anthropic needs a fixed API version header next to its key; Gemini takes only the key.
        if (_id == AssistantProviderId.Gemini) request.Headers.Add("x-goog-api-key", key);
        else { request.Headers.Add("x-api-key", key); request.Headers.Add("anthropic-version", "2023-06-01"); }
    }
    public async Task<IReadOnlyList<string>> AvailableModelsAsync(CancellationToken cancellationToken = default)
    {
        var url = _id == AssistantProviderId.Gemini
            ? "https://generativelanguage.googleapis.com/v1beta/models?pageSize=1000"
            : "https://api.anthropic.com/v1/models?limit=1000";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        Authenticate(request);
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new AssistantProviderException($"{DisplayName} returned {(int)response.StatusCode}: {body}");
        var root = JsonNode.Parse(body);
        // Anthropic lists models under "data" and Gemini under "models"; a body with neither
        // yields an empty list rather than an error.
        var items = (root?["data"] ?? root?["models"])?.AsArray() ?? new JsonArray();
        // Anthropic models are sorted by their created_at strings, descending, with missing values
        // sorting last; Gemini keeps the server's order.
        IEnumerable<JsonNode?> ordered = _id == AssistantProviderId.Anthropic ? items.OrderByDescending(m => m?["created_at"]?.GetValue<string>() ?? "") : items;
        // Gemini entries must list generateContent as a supported method, and "models/gemini-x"
        // style names are cut to "gemini-x"; empty names and duplicates are dropped.
        return ordered.Where(m => _id != AssistantProviderId.Gemini || (m?["supportedGenerationMethods"]?.AsArray().Any(x => x?.GetValue<string>() == "generateContent") ?? false))
            .Select(m => (m?["id"] ?? m?["name"])?.GetValue<string>()?.Replace("models/", ""))
            .OfType<string>().Where(name => name.Length > 0 && (_id != AssistantProviderId.Gemini || IsGeminiTextModel(name))).Distinct().ToList();
    }
    /// <summary>
    /// Case-insensitive, with the exclusions matched as substrings anywhere in the name:
    /// "gemini-2.0-flash" passes, "Gemini-2.0-Flash-Live" fails on "live", and "imagen-3" fails the
    /// prefix test.
    /// </summary>
    internal static bool IsGeminiTextModel(string model)
    {
        var normalized = model.ToLowerInvariant();
        return (normalized.StartsWith("gemini-") || normalized.StartsWith("gemma-")) &&
               !new[] { "tts", "image", "audio", "transcribe", "robotics", "computer-use", "deep-research", "live", "native-audio", "nano-banana", "omni" }.Any(normalized.Contains);
    }

    public async IAsyncEnumerable<string> StreamChatAsync(IReadOnlyList<AssistantMessage> messages, string model,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // System messages are joined with blank lines and sent in each API's own system field, so
        // only user and assistant turns go into the message list.
        var system = string.Join("\n\n", messages.Where(m => m.Role == AssistantRole.System).Select(m => m.Content));
        var chat = messages.Where(m => m.Role != AssistantRole.System).ToList();
        HttpRequestMessage request;
        if (_id == AssistantProviderId.Gemini)
        {
            // The model name is escaped because it sits in the URL path; alt=sse asks for a
            // server-sent event stream.
            request = new HttpRequestMessage(HttpMethod.Post, $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(model)}:streamGenerateContent?alt=sse");
            var payload = new Dictionary<string, object?>
            {
                ["contents"] = chat.Select(m => new { role = m.Role == AssistantRole.Assistant ? "model" : "user", parts = new[] { new { text = m.Content } } })
            };
            if (system.Length > 0) payload["systemInstruction"] = new { parts = new[] { new { text = system } } };
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        }
        else
        {
            request = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
            var payload = new Dictionary<string, object?> { ["model"] = model, ["max_tokens"] = 8192, ["stream"] = true,
                ["messages"] = chat.Select(m => new { role = m.Role == AssistantRole.Assistant ? "assistant" : "user", content = m.Content }) };
            if (system.Length > 0) payload["system"] = system;
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        }
        request.Headers.Accept.Add(new("text/event-stream"));
        // Disposes the request once enumeration ends, whether by completion, exception (a missing
        // key included) or the caller stopping early; it is only created here because the request
        // object is built in two branches above.
        using var sentRequest = request;
        Authenticate(request);

        // ResponseHeadersRead lets the body be read line by line as it arrives instead of being
        // buffered whole first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new AssistantProviderException($"{DisplayName} returned {(int)response.StatusCode}: {body}");
        }
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);
        var sawEvent = false;
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Skips "event:" lines, comments and blank separators; only the text after the
            // five-character "data:" prefix is parsed.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = line[5..].Trim();
            if (payload.Length == 0) continue;
            if (payload == "[DONE]") yield break;
            sawEvent = true;
            var (delta, done) = ParseEvent(payload);
            if (!string.IsNullOrEmpty(delta)) yield return delta!;
            if (done) yield break;
        }
        // Anthropic must end through message_stop, so reaching the end of the stream is an error;
        // Gemini sends no stop event, so its end counts as completion once at least one event was
        // seen.
        if (_id != AssistantProviderId.Gemini || !sawEvent)
            throw new AssistantProviderException(AppText.F($"{DisplayName} response ended before completion."));
    }
    /// <summary>
    /// Gemini payloads join the text of every part of every candidate and never signal done. For
    /// Anthropic, a content_block_delta whose delta is {"type":"text_delta","text":"Hi"} gives
    /// ("Hi", false), message_stop gives (null, true), and other events give (null, false).
    /// </summary>
    internal (string? Text, bool Done) ParseEvent(string payload)
    {
        var node = JsonNode.Parse(payload);
        if (_id == AssistantProviderId.Gemini)
        {
            return (
                string.Concat(node?["candidates"]?.AsArray()
                    .SelectMany(c => c?["content"]?["parts"]?.AsArray() ?? new JsonArray())
                    .Select(p => p?["text"]?.GetValue<string>() ?? "") ?? Array.Empty<string>()),
                false);
        }
        var type = node?["type"]?.GetValue<string>();
        // An error event ends the stream with the server's message, or a generic one if the
        // message is absent.
        if (type == "error") throw new AssistantProviderException(node?["error"]?["message"]?.GetValue<string>() ?? AppText.T("Anthropic returned an error."));
        var delta = node?["delta"];
        return (delta?["type"]?.GetValue<string>() == "text_delta" ? delta["text"]?.GetValue<string>() : null, type == "message_stop");
    }
}
