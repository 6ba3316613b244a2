using System.Text;
using System.Text.Json;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Tools;

namespace PyEditor.Core.Editor;

/// <summary>
/// The scripts the host runs in the editor page, one per call of the page's <c>main</c> object.
/// Every value goes in as JSON, so no text can break out of the call; document text comes back
/// as base64 of UTF-8, so the host receives exactly what the editor holds.
/// </summary>
public static class AceBridge
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private static string Json<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static string OpenDocument(AceDocument document, AceEditorPreferences preferences)
        => $"main.open_document({Json(document)}, {Json(preferences)})";

    /// <summary>
    /// Takes the JSON result of main.get_content(); anything but a string (the page failed)
    /// gives null, so a failed read is never taken for an empty file.
    /// </summary>
    public static string? DecodeContent(string rawScriptResult)
    {
        using var result = JsonDocument.Parse(rawScriptResult);
        return result.RootElement.ValueKind == JsonValueKind.String ? FromBase64(result.RootElement.GetString()!) : null;
    }

    public static string FromBase64(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

    public static string ReplaceContentUndoable(string content) => $"main.replace_content({Json(content)})";

    public static string RunCommand(string command) => $"main.run_command({Json(command)})";

    /// <summary>Line and column are one-based.</summary>
    public static string SelectLine(int line, int column) => $"main.select_line({Json(line)}, {Json(column)})";

    public static string UpdatePreferences(AceEditorPreferences preferences) => $"main.set_preferences({Json(preferences)})";

    public static string SetBreakpoints(IEnumerable<int> lines, IEnumerable<int> disabled)
        => $"main.set_breakpoints({Json(lines)}, {Json(disabled)})";

    public static string SetDebugLine(int? line) => $"main.set_debug_line({Json(line)})";

    /// <summary>
    /// Every file's problems go to the page, which shows those of the open document, so switching
    /// documents needs no new call.
    /// </summary>
    public static string SetDiagnostics(IEnumerable<Diagnostic> diagnostics)
        => $"main.set_diagnostics({Json(diagnostics.Select(d => new { d.File, d.Line, d.Column, Severity = d.Severity.ToString().ToLowerInvariant(), d.Message, d.Source }))})";

    public static string ShowHover(string message) => $"main.show_hover({Json(message)})";

    /// <summary>The page answers only the request it still waits for, so a late reply is dropped.</summary>
    public static string ReceiveCompletions(string requestId, IEnumerable<LanguageCompletion> items)
        => $"main.receive_completions({Json(requestId)}, {Json(items)})";

    public static string SetLanguageIntelligence(bool enabled, bool serverReady, string? interpreter, IEnumerable<string> extraPaths)
        => $"main.set_language_intelligence({Json(new { enabled, serverReady, interpreter, extraPaths })})";
}
