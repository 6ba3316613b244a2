using System.Text.Json;

namespace PyEditor.Core.Editor;

/// <summary>
/// One message the editor page posts through window.chrome.webview. The page posts
/// <c>{channel, body}</c>: on the 'msg' channel the body is an object with one property that names
/// the kind and carries the payload (<c>{editor_status: {...}}</c>); on the other channels ('key',
/// 'err', 'log') the channel is the kind and the body its text.
/// </summary>
public sealed record AceMessage(string Kind, string? Text, JsonElement Payload)
{
    /// <summary>
    /// Throws JsonException for malformed JSON; returns null for JSON that is not a message, so
    /// the host can drop both without guessing.
    /// </summary>
    public static AceMessage? Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("channel", out var channel) || channel.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("body", out var body))
            return null;
        if (channel.GetString() != "msg")
            return new AceMessage(channel.GetString()!, body.ValueKind == JsonValueKind.String ? body.GetString() : null, body.Clone());
        if (body.ValueKind != JsonValueKind.Object)
            return null;
        foreach (var property in body.EnumerateObject())
            return new AceMessage(property.Name, property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null, property.Value.Clone());
        return null;
    }
}
