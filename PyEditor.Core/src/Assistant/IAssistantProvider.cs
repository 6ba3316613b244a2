using PyEditor.Core.Settings;

namespace PyEditor.Core.Assistant;

/// <summary>
/// A chat service the Assistant panel talks to without knowing which one it is: the local
/// Ollama server or a cloud API.
/// </summary>
public interface IAssistantProvider
{
    AssistantProviderId Id { get; }

    /// <summary>Where the requests go, shown under the model list so the user knows who sees the context.</summary>
    string PrivacyNote { get; }

    Task<IReadOnlyList<string>> AvailableModelsAsync(CancellationToken cancellationToken = default);

    /// <summary>The reply in pieces as they arrive, so the panel can show it while it is written.</summary>
    IAsyncEnumerable<string> StreamChatAsync(IReadOnlyList<AssistantMessage> messages, string model,
        CancellationToken cancellationToken = default);
}
