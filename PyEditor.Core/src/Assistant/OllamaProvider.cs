using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PyEditor.Core.Localization;
using PyEditor.Core.Settings;

namespace PyEditor.Core.Assistant;

/// <summary>
/// Chats with the models of an Ollama server (local by default, but the URL may name another
/// machine). The model list is the server's installed models, so only what can answer is offered.
/// </summary>
public sealed class OllamaProvider(Uri baseUri, HttpClient http, int contextLength) : IAssistantProvider
{
    public AssistantProviderId Id => AssistantProviderId.Ollama;
    public string PrivacyNote => AppText.F($"Requests and enabled context go only to the Ollama server at {baseUri.Authority}.");

    public async Task<IReadOnlyList<string>> AvailableModelsAsync(CancellationToken cancellationToken = default) =>
        (await new OllamaClient(baseUri, http).ModelsAsync(cancellationToken)).Select(m => m.Name).ToList();

    public async IAsyncEnumerable<string> StreamChatAsync(IReadOnlyList<AssistantMessage> messages, string model,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var payload = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["stream"] = true,
            ["messages"] = messages.Select(m => new { role = m.Role.ToString().ToLowerInvariant(), content = m.Content }),
        };
        // 0 means the server's own default; a larger window is asked for per request because
        // Ollama's default is too small for a file plus a conversation.
        if (contextLength > 0) payload["options"] = new { num_ctx = contextLength };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "api/chat"))
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        // Headers only, so pieces are yielded while the model is still writing.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new AssistantProviderException(AppText.F($"Ollama returned {(int)response.StatusCode}: {body.Trim()}"));
        }
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            if (line.Length == 0) continue;
            var node = JsonNode.Parse(line);
            // A failure after the headers arrives as an "error" line inside the stream.
            if (node?["error"]?.GetValue<string>() is { Length: > 0 } error) throw new AssistantProviderException(error);
            if (node?["message"]?["content"]?.GetValue<string>() is { Length: > 0 } piece) yield return piece;
            if (node?["done"]?.GetValue<bool>() == true) yield break;
        }
        // Only a "done" line marks a complete answer; a dropped connection must not pass for one.
        throw new AssistantProviderException(AppText.T("Ollama response ended before completion."));
    }
}
