using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using PyEditor.App.Controls;
using PyEditor.App.Services;
using PyEditor.Core.Editor;
using PyEditor.Core.Jupyter;
using PyEditor.Core.Localization;
using PyEditor.Desktop;

namespace PyEditor.App.Panels;

/// <summary>
/// The Preview sidebar: the selected Markdown file, notebook or code file as a reader sees it,
/// redrawn shortly after each edit. A hidden renderer page (<see cref="MarkdownPreviewHtml.RendererPage"/>)
/// turns the text into sanitised, highlighted HTML; the shown page is the
/// <see cref="MarkdownPreviewHtml.Document"/> around it, which runs no scripts. Both views may
/// reach only the two preview hosts (<see cref="PreviewResources.IsAllowed"/>).
/// </summary>
public sealed class PreviewPanel : UserControl, IDisposable
{
    private const string RendererFile = "renderer.html";
    private const string PageFile = "preview.html";

    private readonly WorkspaceModel _model;
    private readonly WebView2 _renderer = new() { Visibility = Visibility.Collapsed };
    private readonly WebView2 _web = new() { FlowDirection = FlowDirection.LeftToRight, DefaultBackgroundColor = Microsoft.UI.Colors.Transparent };
    private readonly TextBlock _title = Ui.Caption("");
    private readonly Action _themeChanged;
    private readonly TaskCompletionSource _rendererReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Debouncer? _refresh;
    private bool _initialized;
    private string _page = "";
    private string? _path;
    private string? _kind;
    private string? _error;
    /// <summary>Bumped for each refresh, so a slow render of an older text is dropped.</summary>
    private int _generation;

    public PreviewPanel(ProjectWindow window)
    {
        _model = window.Workspace;
        var grid = new Grid();
        grid.Children.Add(_web);
        grid.Children.Add(_renderer);
        Content = Ui.Panel(
            Ui.Header(AppText.T("Preview"), Ui.IconButton("\uE72C", AppText.T("Refresh"), (_, _) => _ = RefreshAsync(), 14)),
            grid,
            new Border { Padding = new Thickness(12, 2, 12, 6), Child = _title });

        _model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkspaceModel.Selected)) _ = RefreshAsync();
        };
        // Edits redraw once typing pauses; ContentChanged may come off the UI thread.
        _model.Editor.ContentChanged += () => DispatcherQueue.TryEnqueue(() =>
        {
            _refresh ??= new Debouncer(SynchronizationContext.Current!, TimeSpan.FromMilliseconds(500), () => _ = RefreshAsync());
            _refresh.Trigger();
        });
        // The theme service outlives the window, so its handler is removed on close.
        _themeChanged = () => DispatcherQueue.TryEnqueue(() => _ = RefreshAsync());
        ThemeService.Changed += _themeChanged;
        Loaded += async (_, _) =>
        {
            await InitializeAsync();
            await RefreshAsync();
        };
    }

    /// <summary>What the preview shows, for automation.</summary>
    public object State => new { Path = _path, Kind = _kind, RendererReady = _rendererReady.Task.IsCompleted, Length = _page.Length, Error = _error };

    /// <summary>Runs a script in the shown page and returns its JSON-encoded result.</summary>
    public async Task<string> InspectAsync(string script) => await _web.ExecuteScriptAsync(script);

    public async Task CaptureAsync(string path)
    {
        using var stream = File.Create(path);
        await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream.AsRandomAccessStream());
    }

    /// <summary>Renders the selected document's current text again.</summary>
    public async Task RefreshAsync()
    {
        if (!_initialized) return;
        var generation = ++_generation;
        var document = _model.Selected;
        _error = null;
        string body;
        if (document is null || document.IsImage)
        {
            _path = null;
            _kind = null;
            body = Empty(AppText.T("Open a Markdown file, a notebook or a code file to preview it."));
        }
        else
        {
            _path = document.Path;
            var extension = Path.GetExtension(document.Path).ToLowerInvariant();
            _kind = extension switch { ".md" or ".markdown" => "markdown", ".ipynb" => "notebook", _ => "code" };
            await _rendererReady.Task;
            string? text;
            try
            {
                text = await _model.TextOfAsync(document);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _error = error.Message;
                text = null;
            }
            if (generation != _generation) return;
            body = text is null
                ? Empty(_error ?? AppText.T("This file cannot be shown as text."))
                : _kind switch
                {
                    "markdown" => await RenderAsync(text, "markdown", "python"),
                    "notebook" => await NotebookPreview.BodyAsync(text, RenderAsync),
                    // highlight.js knows most languages by their usual file extension.
                    _ => "<pre><code class=\"hljs\">" + await RenderAsync(text, "code", extension.TrimStart('.')) + "</code></pre>",
                };
        }
        if (generation != _generation) return;
        _title.Text = _path is null ? "" : Path.GetFileName(_path);
        var palette = ThemeService.Current;
        _page = MarkdownPreviewHtml.Document(body, new PreviewPalette(palette.Panel, palette.Accent, palette.Gold));
        // The page is served again at the same address; the reader's place is kept across redraws.
        var scroll = await _web.ExecuteScriptAsync("window.scrollY");
        void Restore(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            sender.NavigationCompleted -= Restore;
            // The offset comes back from the page as a JSON number and goes back as one.
            _ = sender.ExecuteScriptAsync($"window.scrollTo(0, {scroll})");
        }
        _web.CoreWebView2.NavigationCompleted += Restore;
        _web.CoreWebView2.Navigate($"https://{PreviewResources.PageHost}/{PageFile}");
    }

    public void Dispose()
    {
        ThemeService.Changed -= _themeChanged;
        _refresh?.Dispose();
    }

    private async Task<string> RenderAsync(string source, string kind, string language) =>
        JsonSerializer.Deserialize<string>(await _renderer.ExecuteScriptAsync(MarkdownPreviewHtml.RenderRequest(source, kind, language))) ?? "";

    private static string Empty(string message) => $"<p class=\"empty\">{System.Net.WebUtility.HtmlEncode(message)}</p>";

    private async Task InitializeAsync()
    {
        // Loaded fires again when the panel is re-parented; the views are set up once.
        if (_initialized) return;
        await Task.WhenAll(PrepareAsync(_renderer), PrepareAsync(_web));
        _renderer.CoreWebView2.WebMessageReceived += (_, args) =>
        {
            if (args.TryGetWebMessageAsString() == "pyeditor-preview-renderer-ready") _rendererReady.TrySetResult();
        };
        _renderer.CoreWebView2.Navigate($"https://{PreviewResources.PageHost}/{RendererFile}");
        _initialized = true;
    }

    private async Task PrepareAsync(WebView2 view)
    {
        await view.EnsureCoreWebView2Async();
        var web = view.CoreWebView2;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.IsStatusBarEnabled = false;
        web.SetVirtualHostNameToFolderMapping(PreviewResources.LibraryHost,
            Path.Combine(AppContext.BaseDirectory, "Assets", "markdown"), CoreWebView2HostResourceAccessKind.Allow);
        web.AddWebResourceRequestedFilter($"https://{PreviewResources.PageHost}/*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += (_, args) =>
        {
            var address = args.Request.Uri;
            var html = PreviewResources.IsPage(address, RendererFile) ? MarkdownPreviewHtml.RendererPage
                : PreviewResources.IsPage(address, PageFile) ? _page
                : null;
            args.Response = html is null
                ? web.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
                : web.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(html)).AsRandomAccessStream(),
                    200, "OK", "Content-Type: text/html; charset=utf-8");
        };
        // A link in a previewed file never takes the panel away from the preview; web links open
        // in the browser instead.
        web.NavigationStarting += (sender, args) =>
        {
            if (PreviewResources.IsAllowed(args.Uri)) return;
            args.Cancel = true;
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var link) && link.Scheme is "http" or "https")
                _ = Windows.System.Launcher.LaunchUriAsync(link);
        };
        web.NewWindowRequested += (_, args) => args.Handled = true;
    }
}
