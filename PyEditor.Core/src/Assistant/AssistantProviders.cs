/*
 * Creates the provider for a chosen id and assembles the message list sent to it. That list is one
 * system message with prompt, project name, current file and selection, followed by the history.
 * Also extracts fenced code blocks from replies.
 */
using PyEditor.Core.Localization;
using PyEditor.Core.Settings;
using System.Net.Http;
using System.Text;

namespace PyEditor.Core.Assistant;

public static class AssistantProviders
{
    /// <summary>
    /// The shared client has its timeout disabled, so the client itself puts no limit on how long a
    /// request runs.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <param name="http">Test seam: a client of its own instead of the shared one.</param>
    public static IAssistantProvider Create(AssistantProviderId id, AppSettings settings, Func<string> apiKey, HttpClient? http = null)
    {
        http ??= SharedClient;
        // Only Ollama is handled separately, with its URL and context length taken from settings;
        // every other id goes to CloudProvider with the key callback. new Uri throws if the
        // configured URL is not a valid absolute URI.
        return id == AssistantProviderId.Ollama
            ? new OllamaProvider(new Uri(settings.OllamaUrl), http, settings.OllamaContextLength)
            : new CloudProvider(id, apiKey, http);
    }

    /// <summary>
    /// Any id other than Ollama or Gemini falls to the default arm.
    /// </summary>
    public static string KeysUrl(AssistantProviderId id) => id switch
    {
        AssistantProviderId.Ollama => "https://ollama.com/download",
        AssistantProviderId.Gemini => "https://aistudio.google.com/app/apikey",
        _ => "https://console.anthropic.com/settings/keys",
    };

    /// <summary>The system prompt with the bounded current file, then the history.</summary>
    public static List<AssistantMessage> BuildConversation(
        IEnumerable<AssistantMessage> history,
        string? projectName,
        string? currentFile,
        string? currentFileContent,
        string? selection,
        string? projectRoot = null)
    {
        var system = new StringBuilder("You are Py Editor's Python assistant, built into a Python IDE. Answer concisely. When you return code, use fenced ```python blocks containing complete, runnable code. " + AssistantFileContext.UntrustedInstructions);
        if (projectName != null) system.Append($"\nProject: {projectName}");
        // Blocked/secret/outside paths cannot leak through the main editor context.
        system.Append(AssistantFileContext.Make(projectRoot, currentFile, currentFileContent).Text);
        // The selection follows the file's policy: it is dropped when a current file is set but
        // not allowed, which includes any call with a null projectRoot.
        if (!string.IsNullOrWhiteSpace(selection) && (currentFile == null || AssistantFilePolicy.IsAllowed(currentFile, projectRoot!)))
            system.Append($"\n\nSelected text:\n```\n{selection}\n```");
        var messages = new List<AssistantMessage> { new(AssistantRole.System, system.ToString()) };
        messages.AddRange(history);
        return messages;
    }

    /// <summary>The contents of every fenced block of a reply, in the order they appear.</summary>
    public static IReadOnlyList<string> CodeBlocks(string markdown)
    {
        var blocks = new List<string>();
        var lines = markdown.Split('\n');
        StringBuilder? current = null;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            // Any line whose trimmed start is ``` toggles a block, so a language tag on the
            // opening fence is discarded; e.g. "```python\nprint(1)\n```" yields ["print(1)"].
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                if (current == null) current = new StringBuilder();
                else { blocks.Add(current.ToString().TrimEnd('\n')); current = null; }
                continue;
            }
            current?.Append(line).Append('\n');
        }
        // A block still open at the end of the reply is not returned.
        return blocks;
    }
}
