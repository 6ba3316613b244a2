/*
 * Wraps an embedded browser page running the Ace editor, talking to it only through an injected
 * script runner and incoming JSON messages. Readiness is a single TaskCompletionSource that the
 * page's "doc_ready" message, Close or Fail completes. EvaluateAsync waits on it before running
 * any script, while ExecuteBeforeReadyAsync skips that wait so the load trigger and the probe can
 * run earlier. HandleMessage turns each incoming message kind into a C# event. Once Close sets the
 * closed flag, the public operations return early or yield null, and failures of scripts still in
 * flight are swallowed instead of logged.
 */
using System.Text.Json;
using System.Text;
using PyEditor.Core.Editor;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Tools;

namespace PyEditor.Desktop;

// Explicit functionality boundary around the embedded editor engine.
public sealed class AceEditorController
{
    /// <summary>
    /// Host name the page is served under; StartUri and IsEditorAddress are both built from it, so
    /// changing it moves both together.
    /// </summary>
    public const string VirtualHost = "pyeditor-ace.local";

    /// <summary>
    /// Injected into the page: a capture-phase keydown listener builds a lowercase combo in ctrl,
    /// shift, alt order, so Ctrl+Shift+F becomes "ctrl+shift+f". Punctuation keys are mapped by
    /// physical key code so that shifted characters still match. When the combo is in the set, the
    /// editor never sees the key and the combo is posted on the "key" channel, which HandleMessage
    /// raises as HostKey. A shortcut reaches the host only if its exact string is listed.
    /// </summary>
    public const string HostKeysScript =
        "(() => {\n  const owned = new Set(['ctrl+s','ctrl+shift+s','ctrl+n','ctrl+o','ctrl+w','ctrl+tab','ctrl+shift+tab','ctrl+p','ctrl+shift+p',\n    'ctrl+shift+f','ctrl+shift+o','ctrl+shift+e','ctrl+shift+g','ctrl+shift+a','ctrl+shift+h','f5','shift+f5','f6','ctrl+f5','f8','ctrl+f10','f10','f11','shift+f11',\n    'ctrl+`','ctrl+,','ctrl+b','ctrl+j','shift+alt+f','f2','ctrl+shift+r','ctrl+alt+o','ctrl+=','ctrl+-','ctrl+0','ctrl+shift+n','alt+f4']);\n  window.addEventListener('keydown', (e) => {\n    if (e.key === 'Control' || e.key === 'Shift' || e.key === 'Alt') return;\n    let key = e.key.toLowerCase();\n    if (e.code === 'Backquote') key = '`';\n    if (e.code === 'Equal') key = '=';\n    if (e.code === 'Minus') key = '-';\n    if (e.code === 'Comma') key = ',';\n    const combo = (e.ctrlKey ? 'ctrl+' : '') + (e.shiftKey ? 'shift+' : '') + (e.altKey ? 'alt+' : '') + key;\n    if (!owned.has(combo)) return;\n    e.preventDefault();\n    e.stopPropagation();\n    window.chrome.webview.postMessage({ channel: 'key', body: combo });\n  }, true);\n})();";

    /// <summary>
    /// Runs a script in the page and returns its result as text, or null; every bridge call ends
    /// here through ExecuteBeforeReadyAsync.
    /// </summary>
    private readonly Func<string, Task<string?>> _executeScript;
    /// <summary>
    /// Read on every appearance update, so the current panel colour is used each time preferences
    /// are applied.
    /// </summary>
    private readonly Func<string> _panelColor;
    /// <summary>
    /// Continuations run asynchronously, so completing readiness inside HandleMessage or Close does
    /// not run waiting bridge calls inline on the caller's stack.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set once by Close and never cleared; a closed controller cannot be reopened.
    /// </summary>
    private bool _closed;

    public AceEditorController(Func<string, Task<string?>> executeScript, Func<string> panelColor)
    {
        _executeScript = executeScript;
        _panelColor = panelColor;
    }

    public static string StartUri => "https://" + VirtualHost + "/index.html";
    public event Action? ContentChanged;
    public event Action<EditorStatus>? StatusChanged;
    public event Action<int>? BreakpointToggled;
    public event Action<JsonElement>? LanguageRequest;
    public event Action<int?, double, double>? ContextMenuRequested;
    public event Action<string, string>? ViewStateChanged;
    public event Action<string>? HostKey;
    /// <summary>
    /// Close also completes the readiness task, so the closed flag has to be checked as well.
    /// </summary>
    public bool IsReady => !_closed && _ready.Task.IsCompletedSuccessfully;
    public Task WhenReady => _ready.Task;
    public string? LoadedPath { get; set; }

    /// <summary>
    /// Case-insensitive prefix match that includes the trailing slash, so a longer host that merely
    /// starts with the same name does not match.
    /// </summary>
    public static bool IsEditorAddress(string uri)
        => uri.StartsWith("https://" + VirtualHost + "/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Yields the parsed address only for absolute http or https links; relative links and other
    /// schemes give null.
    /// </summary>
    public static Uri? ExternalLink(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var address) && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps)
            ? address
            : null;

    /// <summary>
    /// Faults the readiness task, so awaiting WhenReady throws while EvaluateAsync logs and returns
    /// null. It does nothing after Close or once readiness has already completed.
    /// </summary>
    public void Fail(Exception exception)
    {
        if (_closed)
            return;
        Log.Error("WebView2 initialization failed", exception);
        _ready.TrySetException(exception);
    }

    public void Close()
    {
        // No host operation may queue behind a bridge call after the surface closes.
        _closed = true;
        LoadedPath = null;
        // Releases any EvaluateAsync still waiting on readiness; each one then sees the closed
        // flag and returns null.
        _ready.TrySetResult();
    }

    public void OnNavigationCompleted(bool success, string errorStatus)
    {
        if (_closed)
            return;
        // A failed load only logs; readiness stays pending, so bridge calls keep waiting until
        // doc_ready arrives, Fail or Close.
        if (!success)
        {
            Log.Error("Editor page failed to load: " + errorStatus, null);
            return;
        }
        // Trigger the page's load handler if it has not reported readiness yet.
        // The script's own checks keep this idempotent.
        _ = ExecuteBeforeReadyAsync(
            "(function(){ if (!window.__pyEditorDocReady && typeof ace_on_load === 'function' && window.editor) { ace_on_load(); } return !!window.__pyEditorDocReady; })()");
        // Fixed, bounded diagnostic; enabled explicitly via the environment so
        // production runs carry no per-navigation probe task.
        if (Environment.GetEnvironmentVariable("PYEDITOR_DEBUG_EDITOR") == "1")
            _ = ProbeAsync();
    }

    /// <summary>
    /// Logs one snapshot 1.5 seconds after navigation, skipping it if the surface closed during the
    /// delay.
    /// </summary>
    private async Task ProbeAsync()
    {
        await Task.Delay(1500);
        if (!_closed)
            Log.Info("Editor probe: " + await ExecuteBeforeReadyAsync(ProbeScript));
    }

    // Fixed, bounded diagnostic: readiness flags, loaded globals and the editor
    // element's visibility.
    private const string ProbeScript =
        "JSON.stringify({ace: typeof ace, editor: typeof editor, main: typeof main, webkit: typeof window.webkit, dnt: String(navigator.doNotTrack), jq: typeof $, ready: document.readyState, size: [document.body.clientWidth, document.body.clientHeight], editorEl: !!document.getElementById('editor'), shown: document.getElementById('editor') && getComputedStyle(document.getElementById('editor')).display})";

    /// <summary>
    /// Malformed JSON and messages that parse to null are dropped silently. Unknown kinds fall
    /// through the switch with no effect, and "log" is accepted but ignored.
    /// </summary>
    public void HandleMessage(string json)
    {
        if (_closed)
            return;
        AceMessage? message;
        try { message = AceMessage.Parse(json); }
        catch (JsonException) { return; }
        if (message is null)
            return;
        // "doc_ready" and "err" are always logged; every other kind is logged only when
        // PYEDITOR_DEBUG_EDITOR is "1".
        if (Environment.GetEnvironmentVariable("PYEDITOR_DEBUG_EDITOR") == "1" ||
            message.Kind is "doc_ready" or "err")
            Log.Info("Ace message: " + message.Kind + " " + (message.Text ?? message.Payload.GetRawText()));
        switch (message.Kind)
        {
            // TrySetResult makes repeated doc_ready messages harmless, including any sent after
            // the load trigger runs again.
            case "doc_ready": _ready.TrySetResult(); break;
            case "err": Log.Error("Ace: " + message.Text, null); break;
            case "changed_content": ContentChanged?.Invoke(); break;
            case "editor_status":
                {
                    var payload = message.Payload;
                    StatusChanged?.Invoke(new EditorStatus(
                        payload.TryGetProperty("line", out var line) ? line.GetInt32() : 1,
                        payload.TryGetProperty("column", out var column) ? column.GetInt32() : 1,
                        payload.TryGetProperty("lineEnding", out var ending) ? ending.GetString() ?? "LF" : "LF",
                        !payload.TryGetProperty("usesSpaces", out var spaces) || spaces.GetBoolean(),
                        payload.TryGetProperty("tabSize", out var size) ? size.GetInt32() : 4));
                    break;
                }
            case "editor_view_state":
                // Both path and state are required; the state is forwarded as raw JSON text
                // without being parsed.
                if (message.Payload.TryGetProperty("path", out var viewPath)
                    && message.Payload.TryGetProperty("state", out var viewState))
                    ViewStateChanged?.Invoke(viewPath.GetString() ?? "", viewState.GetRawText());
                break;
            case "breakpoint_toggled":
                if (message.Payload.TryGetProperty("line", out var toggledLine))
                    BreakpointToggled?.Invoke(toggledLine.GetInt32());
                break;
            case "project_language_request":
                LanguageRequest?.Invoke(message.Payload);
                break;
            case "editor_context_menu":
                // The line is forwarded only when it is really a number.
                var menu = message.Payload;
                // For example {"line": 12, "x": 40.5, "y": 200} raises (12, 40.5, 200), while
                // {"line": null} raises a null line; missing x or y become 0.
                int? requestedLine = menu.TryGetProperty("line", out var linePayload)
                    && linePayload.ValueKind == JsonValueKind.Number
                    ? linePayload.GetInt32()
                    : null;
                ContextMenuRequested?.Invoke(requestedLine,
                    menu.TryGetProperty("x", out var x) ? x.GetDouble() : 0,
                    menu.TryGetProperty("y", out var y) ? y.GetDouble() : 0);
                break;
            case "key":
                // A key message without text raises nothing.
                if (message.Text is { } key)
                    HostKey?.Invoke(key);
                break;
            case "log": break;
        }
    }

    /// <summary>
    /// Waits for readiness, then runs the script. It returns null when the controller is closed,
    /// readiness failed or the script threw, while cancellation still reaches the caller.
    /// </summary>
    public async Task<string?> EvaluateAsync(string script)
    {
        if (_closed)
            return null;
        try
        {
            await _ready.Task;
            // Checked again after the wait because Close completes readiness too.
            return _closed ? null : await ExecuteBeforeReadyAsync(script);
        }
        // The Ace surface was closed while a bridge call waited for, or was running in,
        // it; its result is no longer wanted.
        catch (Exception) when (_closed) { return null; }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the first 80 characters of the script are logged, so large document payloads
            // are not written out.
            Log.Error("Editor script failed: " + script[..Math.Min(script.Length, 80)], exception);
            return null;
        }
    }

    /// <summary>
    /// Same failure handling as EvaluateAsync but without waiting for readiness; the load trigger
    /// and the probe use it because they must run before the page reports ready.
    /// </summary>
    private async Task<string?> ExecuteBeforeReadyAsync(string script)
    {
        if (_closed)
            return null;
        try { return await _executeScript(script); }
        // A call still running when the surface closes fails expectedly.
        // Keep logging every other failure.
        catch (Exception) when (_closed) { return null; }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Error("Editor script failed: " + script[..Math.Min(script.Length, 80)], exception);
            return null;
        }
    }

    public async Task OpenAsync(string path, string content, AceEditorPreferences preferences, string? viewState)
    {
        if (_closed)
            return;
        // Set before any script runs, so it names the new file even if the open later fails.
        LoadedPath = path;
        // Id is the Base64 of the upper-cased path, so paths differing only in case share an id.
        // The view state is Base64-encoded too, and FileType is the lower-cased extension without
        // its dot: "main.PY" gives "py".
        var document = new AceDocument
        {
            Id = Convert.ToBase64String(Encoding.UTF8.GetBytes(path.ToUpperInvariant())),
            Path = path,
            Contents = content,
            ViewState = viewState is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(viewState)),
            FileType = Path.GetExtension(path).TrimStart('.').ToLowerInvariant()
        };
        // Runs in order: open the document, finish restoring the view state if the page defines
        // that function, then reapply font and colour.
        await EvaluateAsync(AceBridge.OpenDocument(document, preferences));
        await EvaluateAsync("main.finish_document_view_state && main.finish_document_view_state()");
        await ApplyAppearanceAsync(preferences);
    }

    public async Task<string?> GetContentAsync()
    {
        var result = await EvaluateAsync("main.get_content()");
        // A null bridge result stays null, so a failed read can be told apart from empty content.
        return result is null ? null : AceBridge.DecodeContent(result);
    }

    public async Task<string> GetSelectedTextAsync()
    {
        // Returns "" when the bridge yields null or the result is not an object with
        // selected_content; the text itself arrives Base64-encoded.
        var result = await EvaluateAsync("main.get_selected_content()");
        if (result is null)
            return "";
        using var document = JsonDocument.Parse(result);
        return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("selected_content", out var selected)
            ? AceBridge.FromBase64(selected.GetString() ?? "")
            : "";
    }

    public async Task ReplaceContentAsync(string content)
    {
        // The replacement is recorded as an undoable edit.
        await EvaluateAsync(AceBridge.ReplaceContentUndoable(content));
        // Runs after the replacement so the editor is left with no selection.
        await EvaluateAsync("window.editor && window.editor.clearSelection()");
    }
    // Inserts at the cursor through the editor's own paste path.
    public Task PasteAsync(string text)
        => EvaluateAsync("window.editor && window.editor.onPaste ? window.editor.onPaste(" + JsonSerializer.Serialize(text) + ") : null");
    public Task RunCommandAsync(string command) => EvaluateAsync(AceBridge.RunCommand(command));
    public Task RevealAsync(int line, int column = 1) => EvaluateAsync(AceBridge.SelectLine(line, column));
    public async Task UpdatePreferencesAsync(AceEditorPreferences preferences)
    {
        await EvaluateAsync(AceBridge.UpdatePreferences(preferences));
        await ApplyAppearanceAsync(preferences);
    }

    // Applies the font and the panel colour.
    private Task ApplyAppearanceAsync(AceEditorPreferences preferences)
        => EvaluateAsync(AceAppearance.ApplyScript(preferences.FontFamily, preferences.FontSize, _panelColor()));
    /// <summary>
    /// A null disabled list becomes empty.
    /// </summary>
    public Task SetBreakpointsAsync(IEnumerable<int> lines, IEnumerable<int>? disabled = null) => EvaluateAsync(AceBridge.SetBreakpoints(lines, disabled ?? []));
    public Task SetDebugLineAsync(int? line) => EvaluateAsync(AceBridge.SetDebugLine(line));
    public Task SetDiagnosticsAsync(IEnumerable<Diagnostic> diagnostics) => EvaluateAsync(AceBridge.SetDiagnostics(diagnostics));
    public Task ShowHoverAsync(string message) => EvaluateAsync(AceBridge.ShowHover(message));
    public Task SendCompletionsAsync(string requestId, IEnumerable<LanguageCompletion> items) => EvaluateAsync(AceBridge.ReceiveCompletions(requestId, items));
    public Task SetLanguageIntelligenceAsync(bool enabled, bool serverReady, string? interpreter)
        => EvaluateAsync(AceBridge.SetLanguageIntelligence(enabled, serverReady, interpreter, []));
}
