/*
 * Tests drive the assistant providers and the model client against local HTTP servers started from
 * Python scripts: a model is pulled, listed, chatted with and deleted; a chat with a model never
 * pulled fails; a cloud provider chats with the right key and reports a wrong one. Conversation
 * wraps one question, Loopback sends a provider's requests to the local server, and Collected
 * records pull progress as it arrives.
 */
using System.Net.Http;
using PyEditor.Core.Assistant;
using PyEditor.Core.Settings;

namespace PyEditor.Tests;

/// <summary>The assistant and Ollama jobs against the stand-ins in stubs/.</summary>
public sealed class AssistantTests
{
    /// <summary>
    /// The question is the only user message passed in; the expected reply below reports 2
    /// messages, so BuildConversation adds one more.
    /// </summary>
    static List<AssistantMessage> Conversation(string question) =>
        AssistantProviders.BuildConversation([new AssistantMessage(AssistantRole.User, question)], "demo", null, null, null);

    [Fact]
    public async Task OllamaModelIsPulledListedChattedWithAndDeleted()
    {
        using var server = new StubServer("ollama_server.py");
        var client = new OllamaClient(server.Address);
        var progress = new Collected<OllamaPullProgress>();
        await client.PullAsync("llama3.2:1b", progress);
        // At least one report must be partial, with a fraction strictly between 0 and 1, and the
        // last one must read success.
        Assert.Contains(progress.Items, p => p.Fraction is > 0 and < 1);
        Assert.Equal("success", progress.Items[^1].Status);

        // The context length 8192 reappears in the expected reply, which shows this setting
        // reached the server.
        var settings = new AppSettings { OllamaUrl = server.Address.AbsoluteUri, OllamaContextLength = 8192 };
        var provider = AssistantProviders.Create(AssistantProviderId.Ollama, settings, () => "");
        Assert.Equal(["llama3.2:1b"], await provider.AvailableModelsAsync());
        var reply = string.Concat(await provider.StreamChatAsync(Conversation("What is a list?"), "llama3.2:1b").ToListAsync());
        Assert.Equal("llama3.2:1b (context 8192) read 2 messages. You asked: What is a list?", reply);

        await client.DeleteAsync("llama3.2:1b");
        // An empty list after the delete shows the pulled model was the only one.
        Assert.Empty(await client.ModelsAsync());
    }

    [Fact]
    public async Task OllamaChatWithAModelNotPulledFails()
    {
        using var server = new StubServer("ollama_server.py");
        var provider = new OllamaProvider(server.Address, new HttpClient(), 0);
        var error = await Assert.ThrowsAsync<AssistantProviderException>(async () =>
            await provider.StreamChatAsync(Conversation("Hi"), "llama3.2").ToListAsync());
        // The server's 404 for an unknown model surfaces in the exception message.
        Assert.Contains("404", error.Message);
    }

    [Fact]
    public async Task CloudProviderChatsWithAKey()
    {
        using var server = new StubServer("cloud_assistant_server.py", "--key", "sk-test");
        // The key supplier returns the same key the server was started with, so the request is
        // accepted.
        var provider = AssistantProviders.Create(AssistantProviderId.Anthropic, new AppSettings(), () => "sk-test", Loopback(server));
        var models = await provider.AvailableModelsAsync();
        // Anthropic's models come newest first.
        Assert.Equal(["claude-stand-in-2", "claude-stand-in-1"], models);
        // models[0] is the newest model, per the order asserted above.
        var reply = string.Concat(await provider.StreamChatAsync(Conversation("Explain zip()."), models[0]).ToListAsync());
        Assert.Equal("claude-stand-in-2 answers: Explain zip().", reply);
    }

    [Fact]
    public async Task CloudProviderReportsAWrongKey()
    {
        using var server = new StubServer("cloud_assistant_server.py", "--key", "right");
        // The supplier gives "wrong" while the server expects "right", so the server rejects the
        // request.
        var provider = AssistantProviders.Create(AssistantProviderId.Gemini, new AppSettings(), () => "wrong", Loopback(server));
        var error = await Assert.ThrowsAsync<AssistantProviderException>(async () =>
            await provider.StreamChatAsync(Conversation("Hi"), "gemini-stand-in-flash").ToListAsync());
        // The error text comes from the server's rejection, passed on in the exception message.
        Assert.Contains("API key not valid", error.Message);
    }

    /// <summary>CloudProvider names the real hosts; this sends its requests to the stand-in instead.</summary>
    static HttpClient Loopback(StubServer server) => new(new ToStandIn(server.Address));

    sealed class ToStandIn(Uri address) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only scheme, host and port are swapped; path and query stay, so each endpoint path
            // reaches the local server unchanged.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = address.Scheme, Host = address.Host, Port = address.Port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>Keeps every report in order; Progress&lt;T&gt; would post them later on the thread pool.</summary>
    sealed class Collected<T> : IProgress<T>
    {
        public List<T> Items { get; } = [];
        /// <summary>
        /// Report adds on the calling thread, so Items is complete once PullAsync returns and
        /// Items[^1] is the final report.
        /// </summary>
        public void Report(T value) => Items.Add(value);
    }
}
