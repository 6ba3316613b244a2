/*
 * Defines the editor view the desktop app drives. It shows images, placeholders, preview notices
 * or text, and reports edits, status, view state, breakpoint clicks and language requests through
 * events. It takes async commands for content, breakpoints, the debugger line, diagnostics, hovers
 * and completions. IsReady and WhenReady tell callers whether the surface can take commands yet.
 */
using System.Text.Json;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Editor;
using PyEditor.Core.Tools;

namespace PyEditor.Desktop;

public interface IEditorSurface
{
    event Action ContentChanged;
    event Action<EditorStatus> StatusChanged;
    event Action<string, string> ViewStateChanged;
    event Action<int> BreakpointToggled;
    event Action<JsonElement>? LanguageRequest;
    string LoadedPath { get; }
    bool IsReady { get; }
    Task WhenReady { get; }
    void ShowImage(string path);
    void ShowPlaceholder();
    void ShowPreviewOnly(string notice);
    Task ShowTextAsync(string path, string content, AceEditorPreferences preferences, string viewState);
    void FocusEditor();
    Task CaptureAsync(string path);
    Task<string> EvaluateAsync(string script);
    Task<string> GetContentAsync();
    Task<string> GetSelectedTextAsync();
    Task ReplaceContentAsync(string content);
    Task RunCommandAsync(string command);
    /// <summary>
    /// Column defaults to 1 when only a line is given.
    /// </summary>
    Task RevealAsync(int line, int column = 1);
    Task UpdatePreferencesAsync(AceEditorPreferences preferences);
    Task SetBreakpointsAsync(IEnumerable<int> lines, IEnumerable<int>? disabled = null);
    Task SetDebugLineAsync(int? line);              // null clears
    Task SetDiagnosticsAsync(IEnumerable<Diagnostic> diagnostics);
    Task ShowHoverAsync(string message);
    Task SendCompletionsAsync(string requestId, IEnumerable<LanguageCompletion> items);
    Task SetLanguageIntelligenceAsync(bool enabled, bool serverReady, string interpreter);
}
