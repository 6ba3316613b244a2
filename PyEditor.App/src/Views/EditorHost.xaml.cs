using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using PyEditor.App.Services;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Editor;
using PyEditor.Core.Localization;
using PyEditor.Core.Tools;
using PyEditor.Desktop;

namespace PyEditor.App.Views;

/// Hosts the same ACE editor surface the macOS app uses: a WebView2 that
/// loads the embedded ACE assets. All behavior — view state, language
/// intelligence, breakpoints, diagnostics, preferences — lives in one web
/// controller (PyEditor.Desktop.AceEditorController) so it is identical
/// across desktop platforms.
public sealed partial class EditorHost : UserControl, IEditorSurface
{
    private readonly WebView2 _web;
    private readonly ScrollViewer _imageViewer;
    private readonly Image _image;
    private readonly WelcomeView _placeholder;
    private readonly AceEditorController _ace;
    private readonly TextBlock _previewNotice;
    private bool _initializing, _closed;
    public event Action ContentChanged
    {
        add => _ace.ContentChanged += value;
        remove => _ace.ContentChanged -= value;
    }
    public event Action<EditorStatus> StatusChanged
    {
        add => _ace.StatusChanged += value;
        remove => _ace.StatusChanged -= value;
    }
    public event Action<int> BreakpointToggled
    {
        add => _ace.BreakpointToggled += value;
        remove => _ace.BreakpointToggled -= value;
    }
    public event Action<JsonElement> LanguageRequest
    {
        add => _ace.LanguageRequest += value;
        remove => _ace.LanguageRequest -= value;
    }
    public event Action<int?, double, double> ContextMenuRequested
    {
        add => _ace.ContextMenuRequested += value;
        remove => _ace.ContextMenuRequested -= value;
    }
    public event Action<string, string> ViewStateChanged
    {
        add => _ace.ViewStateChanged += value;
        remove => _ace.ViewStateChanged -= value;
    }
    public event Action<string> HostKey
    {
        add => _ace.HostKey += value;
        remove => _ace.HostKey -= value;
    }
    /// Starter-page actions (empty tab), forwarded from the welcome view so
    /// the page can wire them to the same commands as the File menu.
    public event Action? CreateFileRequested;
    public event Action? SelectFolderRequested;

    public EditorHost()
    {
        _web = new WebView2 { DefaultBackgroundColor = Colors.Transparent };
        _imageViewer = new ScrollViewer
        {
            ZoomMode = ZoomMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Visibility = Visibility.Collapsed
        };
        _image = new Image { Stretch = Stretch.None };
        _previewNotice = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(32),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        // The editor is an LTR editor surface; RTL (Hebrew) UI chrome must
        // never mirror it — the rows would paint right-to-left past the
        // gutter and under the scrollbar while the overlay layers stay LTR.
        _web.FlowDirection = FlowDirection.LeftToRight;
        _imageViewer.FlowDirection = FlowDirection.LeftToRight;
        // The script delegate reads CoreWebView2 at call time, so the controller must not run
        // scripts before InitializeAsync has created the core.
        _ace = new AceEditorController(async script => await _web.CoreWebView2.ExecuteScriptAsync(script), () => ThemeService.Current.Panel);
        _previewNotice.Foreground = ThemeService.Brush("PyTextBrush");
        _previewNotice.FontSize = 16;
        _imageViewer.Content = _image;
        _placeholder = new WelcomeView();
        _placeholder.CreateFileRequested += () => CreateFileRequested?.Invoke();
        _placeholder.SelectFolderRequested += () => SelectFolderRequested?.Invoke();
        // The web view stays hidden until ShowTextAsync, so an empty tab shows only the welcome
        // view.
        _web.Visibility = Visibility.Collapsed; // shown when a text file opens
        var grid = new Grid();
        grid.Children.Add(_placeholder);
        grid.Children.Add(_web);
        grid.Children.Add(_imageViewer);
        grid.Children.Add(_previewNotice);
        Content = grid;
        Loaded += async (_, _) => await InitializeAsync();
    }

    public bool IsReady => _ace.IsReady;
    public string? LoadedPath => _ace.LoadedPath;
    public Task WhenReady => _ace.WhenReady;
    public void Stop()
    {
        // Set before closing the controller so any setup or show call still in flight sees the tab
        // as closed and returns early.
        _closed = true;
        _ace.Close();
        // Closing the web view ends its browser process and releases its handlers.
        _web.Close();
    }

    private async Task InitializeAsync()
    {
        // Loaded can fire more than once (the control is re-added to the tree on tab moves), so
        // the flag keeps a second WebView2 setup from running; a closed tab never starts one.
        if (_initializing || _closed) return;
        _initializing = true;
        try
        {
            // WebView2 reads this variable when the environment is created, so it must be set
            // before EnsureCoreWebView2Async below; setting it later has no effect on this
            // control.
            var data = Path.Combine(AppServices.Paths.DataRoot, "WebView2");
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", data);
            await _web.EnsureCoreWebView2Async();
            // Each await can outlast the tab, so _closed is checked after every awaited step and
            // the setup stops instead of configuring a web view nobody shows.
            if (_closed) return;
            CoreWebView2 core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = System.Diagnostics.Debugger.IsAttached;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;  // Ace supplies its own menu (macOS parity)
            core.Settings.IsZoomControlEnabled = false;           // Ctrl+wheel/+/- map to editor zoom (macOS parity)
            core.Settings.AreBrowserAcceleratorKeysEnabled = false; // Ctrl+F/P/B/J + F5/F8 reach Ace and both sides
            core.SetVirtualHostNameToFolderMapping("pyeditor-ace.local", AppServices.Paths.AceDirectory, CoreWebView2HostResourceAccessKind.Allow);
            // Mirror the macOS user scripts: the panel's do-not-track and
            // bridge shims, the runtime-error → bridge report (ERR:), and
            // the app-owned shortcuts (KEY:) the page captures while it
            // holds keyboard focus.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("""
            (() => {
              try { Object.defineProperty(Navigator.prototype, 'doNotTrack', { get: () => undefined, configurable: true }); } catch (_) {}
              try { Object.defineProperty(navigator, 'doNotTrack', { get: () => undefined, configurable: true }); } catch (_) {}
              const post = (channel) => ({ postMessage: (body) => {
                if (channel === 'msg' && body && body.doc_ready) window.__pyEditorDocReady = true;
                window.chrome.webview.postMessage({ channel, body });
              } });
              window.webkit = { messageHandlers: { log: post('log'), err: post('err'), msg: post('msg') } };
              window.addEventListener('error', (e) => window.chrome.webview.postMessage({ channel: 'err', body: 'Page error: ' + e.message + ' @ ' + (e.filename || '') + ':' + e.lineno }));
              window.pyEditorHost = 'windows';
            })();
            """);
            if (_closed) return;
            await core.AddScriptToExecuteOnDocumentCreatedAsync(AceEditorController.HostKeysScript);
            if (_closed) return;
            core.WebMessageReceived += (_, args) => _ace.HandleMessage(args.WebMessageAsJson);
            // Keep navigation pinned to the embedded page (like WKNavigationDelegate in
            // macOS) — external links go to the system browser, never replacing Ace.
            core.NavigationStarting += (sender, args) =>
            {
                // Only the embedded editor page may load here; every other address is cancelled so
                // the editor page is never replaced.
                if (AceEditorController.IsEditorAddress(args.Uri)) return;
                args.Cancel = true;
                // Addresses that ExternalLink rejects are just cancelled, so they open nowhere.
                if (AceEditorController.ExternalLink(args.Uri) is { } link)
                    _ = Windows.System.Launcher.LaunchUriAsync(link);
            };
            // window.open / target=_blank must not spawn a second WebView2;
            // external links go to the system browser instead.
            core.NewWindowRequested += (sender, args) =>
            {
                // Marking the request handled without a NewWindow keeps WebView2 from opening its
                // own popup window.
                args.Handled = true;
                if (AceEditorController.ExternalLink(args.Uri) is { } link)
                    _ = Windows.System.Launcher.LaunchUriAsync(link);
            };
            core.ProcessFailed += (sender, args) =>
            {
                // Once the tab is closed, a failing web process is expected teardown and is not
                // logged.
                if (!_closed) Log.Error($"Editor web process failed: {args.ProcessFailedKind}");
            };
            core.NavigationCompleted += (sender, args) => _ace.OnNavigationCompleted(args.IsSuccess, args.WebErrorStatus.ToString());
            // Source is assigned last so every script, mapping and handler above is in place
            // before the first document is created.
            _web.Source = new Uri(AceEditorController.StartUri);
        }
        catch (Exception) when (_closed)
        {
            // The user closed this tab while its WebView was still starting —
            // there is no editor left to report an error to, and nothing to open.
        }
        catch (Exception ex)
        {
            // Fail runs before the dialog so anything awaiting WhenReady sees the failure rather
            // than waiting forever.
            _ace.Fail(ex);
            WindowManager.ShowErrorOnActiveWindow(AppText.T("The editor could not start"), AppText.T("The editor needs the Microsoft Edge WebView2 Runtime. Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703"));
        }
    }

    // ----- Runtime delegates to the shared controller ------------------------

    public Task<string?> EvaluateAsync(string script) => _ace.EvaluateAsync(script);

    public async Task ShowTextAsync(string path, string content, AceEditorPreferences preferences, string viewState)
    {
        if (_closed) return;
        _previewNotice.Visibility = Visibility.Collapsed;
        _placeholder.Visibility = Visibility.Collapsed;
        _imageViewer.Visibility = Visibility.Collapsed;
        // The four children share one grid cell, so exactly one is made visible and the others are
        // collapsed to keep them from overlapping.
        _web.Visibility = Visibility.Visible;
        await _ace.OpenAsync(path, content, preferences, viewState);
        // The web view takes keyboard focus once the file is loaded (macOS
        // parity: the text surface is immediately editable). Without this,
        // keystrokes go to whatever UI control holds focus and shortcuts
        // like Ctrl+F/P would reach the Settings dialog.
        if (!_closed) _web.Focus(FocusState.Programmatic);
    }

    public void ShowImage(string path)
    {
        if (_closed) return;
        _previewNotice.Visibility = Visibility.Collapsed;
        // LoadedPath points at the image while the web view is hidden, so HasText is false and the
        // text calls below do nothing.
        _ace.LoadedPath = path;
        _placeholder.Visibility = Visibility.Collapsed;
        _web.Visibility = Visibility.Collapsed;
        _imageViewer.Visibility = Visibility.Visible;
        _image.Source = new BitmapImage(new Uri(path));
    }

    public void ShowPlaceholder()
    {
        if (_closed) return;
        _previewNotice.Visibility = Visibility.Collapsed;
        // Clearing the path marks the tab as holding no file, which also turns the text calls
        // below into no-ops.
        _ace.LoadedPath = null;
        _web.Visibility = Visibility.Collapsed;
        _imageViewer.Visibility = Visibility.Collapsed;
        _placeholder.Visibility = Visibility.Visible;
    }

    public void ShowPreviewOnly(string notice)
    {
        if (_closed) return;
        _ace.LoadedPath = null;
        // Chained assignment collapses all three other surfaces in one step.
        _web.Visibility = _imageViewer.Visibility = _placeholder.Visibility = Visibility.Collapsed;
        _previewNotice.Text = notice;
        _previewNotice.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Null means no notice is showing, even if Text still holds an earlier message.
    /// </summary>
    public string? PreviewOnlyNotice =>
        _previewNotice.Visibility == Visibility.Visible ? _previewNotice.Text : null;

    /// <summary>
    /// Text calls need a live tab, a visible editor and a loaded path; otherwise they return null,
    /// an empty string or a completed task instead of reaching the page.
    /// </summary>
    private bool HasText => !_closed && _web.Visibility == Visibility.Visible && _ace.LoadedPath is not null;

    public Task<string?> GetContentAsync() => HasText ? _ace.GetContentAsync() : Task.FromResult<string?>(null);
    public Task<string> GetSelectedTextAsync() => HasText ? _ace.GetSelectedTextAsync() : Task.FromResult("");
    public Task ReplaceContentAsync(string content) => HasText ? _ace.ReplaceContentAsync(content) : Task.CompletedTask;
    public Task PasteAsync(string text) => HasText ? _ace.PasteAsync(text) : Task.CompletedTask;
    public Task RunCommandAsync(string command) => HasText ? _ace.RunCommandAsync(command) : Task.CompletedTask;
    public Task RevealAsync(int line, int column = 1) => HasText ? _ace.RevealAsync(line, column) : Task.CompletedTask;
    /// <summary>
    /// These calls skip the HasText check and go straight to the controller, so they are also sent
    /// while an image or placeholder is shown.
    /// </summary>
    public Task UpdatePreferencesAsync(AceEditorPreferences preferences) => _ace.UpdatePreferencesAsync(preferences);
    public Task SetBreakpointsAsync(IEnumerable<int> lines, IEnumerable<int>? disabled = null) => _ace.SetBreakpointsAsync(lines, disabled);
    public Task SetDebugLineAsync(int? line) => _ace.SetDebugLineAsync(line);
    public Task SetDiagnosticsAsync(IEnumerable<Diagnostic> diagnostics) => _ace.SetDiagnosticsAsync(diagnostics);
    public Task ShowHoverAsync(string message) => _ace.ShowHoverAsync(message);
    public Task SendCompletionsAsync(string requestId, IEnumerable<LanguageCompletion> items) => _ace.SendCompletionsAsync(requestId, items);
    public Task SetLanguageIntelligenceAsync(bool enabled, bool serverReady, string interpreter) => _ace.SetLanguageIntelligenceAsync(enabled, serverReady, interpreter);

    /// Screenshot of the current WebView content, written as PNG to the given path.
    public async Task CaptureAsync(string path)
    {
        // File.Create truncates an existing file at this path before the capture is written.
        using var file = File.Create(path);
        await _web.CoreWebView2.CapturePreviewAsync(
            CoreWebView2CapturePreviewImageFormat.Png, file.AsRandomAccessStream());
    }

    public void FocusEditor()
    {
        // Focus goes to the web view only while it is shown, so a hidden editor never takes
        // keystrokes from the image or welcome view.
        if (!_closed && _web.Visibility == Visibility.Visible) _web.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Coordinates are passed through unchanged because the page's points already match the
    /// control's own coordinate space.
    /// </summary>
    public Windows.Foundation.Point PagePoint(double x, double y) => new(x, y);
}
