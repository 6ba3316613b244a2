/*
 * Loads the app's web pages in headless Chromium through PuppeteerSharp, with PageBrowser doing
 * WebView2's part. PageBrowser intercepts each request and answers it from a serve function, and
 * Folder builds such a function by mapping one virtual host onto an asset folder. A chrome.webview
 * shim carries each page post back to a C# callback as JSON. Each test navigates, uses Until to
 * poll for a ready message or a state, drives the keyboard or runs scripts, and then asserts on
 * what reached the host side. The editor test follows the host's order: navigation, then
 * OnNavigationCompleted, then WhenReady, before OpenAsync.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PuppeteerSharp;
using PyEditor.Core.Editor;
using PyEditor.Desktop;

namespace PyEditor.Tests;

/// <summary>
/// The WebView2 pages in Debian's Chromium, each virtual host served from the folder the build
/// fills, and a window.chrome.webview shim that hands every posted message to the host side.
/// </summary>
public sealed class PageTests
{
    /// <summary>
    /// Resolves a name under the Assets folder beside the test binaries. If the folder is missing,
    /// Folder finds no files, so every request for that host is aborted.
    /// </summary>
    private static string Assets(string name) => Path.Combine(AppContext.BaseDirectory, "Assets", name);

    [Fact]
    public async Task EditorPageAnswersTheControllerAndReportsEditsStatusAndBreakpoints()
    {
        using var project = new TempFolder();
        var file = project.Write("main.py", "x = 1\n");
        // The posted callback captures this variable, not its current value, so it reaches the
        // controller assigned just below. A message posted before that assignment would hit a null
        // reference.
        AceEditorController controller = null!;
        await using var browser = await PageBrowser.StartAsync(Folder(AceEditorController.VirtualHost, Assets("ace")), json => controller.HandleMessage(json));
        // The controller runs its scripts through the browser's ExecuteScriptAsync, which returns
        // results as JSON in the same way WebView2 does.
        controller = new AceEditorController(browser.ExecuteScriptAsync, () => "#101418");
        var changes = 0;
        var statuses = new List<EditorStatus>();
        var toggled = new List<int>();
        var requests = new List<JsonElement>();
        // Handlers can run on PuppeteerSharp's callback threads while Until reads from the test,
        // hence the Interlocked counter and the lock around each list.
        controller.ContentChanged += () => Interlocked.Increment(ref changes);
        controller.StatusChanged += status => { lock (statuses) statuses.Add(status); };
        controller.BreakpointToggled += line => { lock (toggled) toggled.Add(line); };
        // Clone copies the element so it stays readable after the handler returns.
        controller.LanguageRequest += request => { lock (requests) requests.Add(request.Clone()); };
        var keys = new List<string>();
        controller.HostKey += key => { lock (keys) keys.Add(key); };

        // EditorHost's order: navigate, report the finished navigation, then open through the bridge.
        await browser.GoToAsync(AceEditorController.StartUri);
        controller.OnNavigationCompleted(true, "");
        // WaitAsync throws TimeoutException if the bridge is not ready within 20 seconds, so the
        // test fails rather than hanging.
        await controller.WhenReady.WaitAsync(TimeSpan.FromSeconds(20));
        await controller.OpenAsync(file, File.ReadAllText(file), new AceEditorPreferences("monospace", 14, "ace/theme/one_dark", "", true, false, false), null);
        await controller.SetBreakpointsAsync([1]);
        await browser.Page.Keyboard.TypeAsync("y = 2\n");

        Assert.Equal("y = 2\nx = 1\n", await controller.GetContentAsync());
        await Until(() => { lock (statuses) return changes > 0 && statuses.LastOrDefault() is { Line: 2, Column: 1, LineEnding: "LF", UsesSpaces: true, TabSize: 4 }; });

        await controller.RunCommandAsync("togglePyEditorBreakpoint");
        await Until(() => { lock (toggled) return toggled.SequenceEqual([2]); });
        // Ace redraws the gutter on its next frame.
        await Until(async () => await controller.EvaluateAsync("document.querySelectorAll('.pyeditor-breakpoint').length") == "2");

        // The undo below must bring back the typed text, so the replacement has to pass through
        // Ace's undo history.
        await controller.ReplaceContentAsync("z = 3\n");
        Assert.Equal("z = 3\n", await controller.GetContentAsync());
        await controller.RunCommandAsync("undo");
        Assert.Equal("y = 2\nx = 1\n", await controller.GetContentAsync());

        // Go-to-definition posts a language request only once language intelligence is on. The
        // request carries the document as base64, which FromBase64 decodes for the comparison.
        await controller.SetLanguageIntelligenceAsync(true, true, null);
        await controller.RunCommandAsync("projectGoToDefinition");
        await Until(() => { lock (requests) return requests.Count == 1; });
        Assert.Equal("definition", requests[0].GetProperty("feature").GetString());
        Assert.Equal("y = 2\nx = 1\n", AceBridge.FromBase64(requests[0].GetProperty("content").GetString()!));

        // EditorHost adds HostKeysScript to the page: the window's shortcuts reach the host, not Ace.
        await controller.EvaluateAsync(AceEditorController.HostKeysScript);
        // Holding Control around the S press makes the page see Ctrl+S, which the host keys script
        // reports as "ctrl+s".
        await browser.Page.Keyboard.DownAsync("Control");
        await browser.Page.Keyboard.PressAsync("KeyS");
        await browser.Page.Keyboard.UpAsync("Control");
        await Until(() => { lock (keys) return keys.SequenceEqual(["ctrl+s"]); });
    }

    [Fact]
    public async Task TerminalPageWritesOutputAndPostsInput()
    {
        var messages = new List<JsonElement>();
        await using var browser = await PageBrowser.StartAsync(Folder(TerminalLaunch.VirtualHost, TerminalLaunch.AssetsDirectory),
            json => { lock (messages) messages.Add(JsonDocument.Parse(json).RootElement); });
        await browser.GoToAsync(TerminalLaunch.PageUri);
        // Nothing is written until the page posts its own "ready" message.
        await Until(() => { lock (messages) return messages.Any(m => m.GetProperty("type").GetString() == "ready"); });

        // The é checks that a non-ASCII character survives WriteScript and comes back through
        // pyTerminal.text().
        await browser.ExecuteScriptAsync(TerminalLaunch.WriteScript("héllo from the shell\r\n"));
        await Until(async () => (await browser.ExecuteScriptAsync("pyTerminal.text()"))!.Contains("héllo from the shell"));
        await browser.ExecuteScriptAsync("pyTerminal.focus()");
        await browser.Page.Keyboard.TypeAsync("ls");
        // Input can arrive as one message per key, so the data fields of every input message are
        // joined before they are compared with "ls".
        await Until(() => { lock (messages) return string.Concat(messages.Where(m => m.GetProperty("type").GetString() == "input").Select(m => m.GetProperty("data").GetString())) == "ls"; });
    }

    [Fact]
    public async Task PreviewRendererRendersMarkdownWithHighlightedCode()
    {
        var messages = new List<string>();
        // The renderer page is served from memory for PageHost, and every other host falls through
        // to the markdown asset folder.
        var page = Encoding.UTF8.GetBytes(MarkdownPreviewHtml.RendererPage);
        var libraries = Folder(PreviewResources.LibraryHost, Assets("markdown"));
        await using var browser = await PageBrowser.StartAsync(
            uri => uri.Host == PreviewResources.PageHost ? (page, "text/html") : libraries(uri),
            json => { lock (messages) messages.Add(json); });
        await browser.GoToAsync($"https://{PreviewResources.PageHost}/renderer.html");
        // The page posts a JSON string, so the message the host receives includes the quotes.
        await Until(() => { lock (messages) return messages.Contains("\"pyeditor-preview-renderer-ready\""); });

        // ExecuteScriptAsync returns the script's value as JSON, so the rendered HTML string has
        // to be deserialized once more.
        var html = JsonSerializer.Deserialize<string>((await browser.ExecuteScriptAsync(
            MarkdownPreviewHtml.RenderRequest("# Notes\n\n- [x] done\n\n```python\nimport os\n```\n")))!)!;
        Assert.Contains("<h1>Notes</h1>", html);
        Assert.Contains("type=\"checkbox\"", html);
        Assert.Contains("<span class=\"hljs-keyword\">import</span>", html);
    }

    /// <summary>
    /// Builds a serve function for one host. The URL path is unescaped and its leading slash
    /// dropped, so a request path of /lib/a%20b.js reads folder/lib/a b.js. A file is answered only
    /// when the host matches and the file exists, with a content type chosen from its extension.
    /// Anything else returns null, which makes PageBrowser abort the request.
    /// </summary>
    internal static Func<Uri, (byte[], string)?> Folder(string host, string folder) => uri =>
    {
        var file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
        return uri.Host == host && File.Exists(file)
            ? (File.ReadAllBytes(file), Path.GetExtension(file) switch { ".html" => "text/html", ".js" => "text/javascript", ".css" => "text/css", _ => "application/octet-stream" })
            : null;
    };

    /// <summary>
    /// Wraps a plain condition as a task so that both kinds of check share one polling loop.
    /// </summary>
    private static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    /// <summary>
    /// Polls every 50 ms. After 200 pauses, waited reaches 10 000 and the next failed check fails
    /// the test, so a condition gets 201 checks in all. Time spent inside the condition itself is
    /// not counted.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var waited = 0; !await condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "The page did not answer in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>Headless Chromium from Debian with a fresh profile; requests go only to the given hosts.</summary>
    internal sealed class PageBrowser : IAsyncDisposable
    {
        /// <summary>
        /// The temporary folder used as Chromium's user data directory, deleted when the browser is
        /// disposed.
        /// </summary>
        private readonly TempFolder _profile;
        private readonly IBrowser _browser;
        public IPage Page { get; }

        private PageBrowser(TempFolder profile, IBrowser browser, IPage page) => (_profile, _browser, Page) = (profile, browser, page);

        public static async Task<PageBrowser> StartAsync(Func<Uri, (byte[] Body, string Type)?> serve, Action<string> posted)
        {
            var profile = new TempFolder();
            // Each launch gets a new profile, and the flags turn off Chromium's background network
            // traffic and first-run work.
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = "/usr/bin/chromium",
                Headless = true,
                UserDataDir = profile.Path,
                Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync"]
            });
            var page = await browser.NewPageAsync();
            // With interception on, each request waits until the handler continues, answers or
            // aborts it.
            await page.SetRequestInterceptionAsync(true);
            page.Request += async (_, e) =>
            {
                // Ace draws some icons from data: addresses, which never reach a host.
                if (e.Request.Url.StartsWith("data:", StringComparison.Ordinal))
                    await e.Request.ContinueAsync();
                else if (serve(new Uri(e.Request.Url)) is { } found)
                    await e.Request.RespondAsync(new ResponseData { Status = HttpStatusCode.OK, BodyData = found.Body, ContentType = found.Type });
                else
                    await e.Request.AbortAsync();
            };
            // WebView2's channel: the host receives what the page posts as JSON, as WebMessageAsJson gives it.
            await page.ExposeFunctionAsync<string, bool>("__hostPost", json => { posted(json); return true; });
            // The script runs in each new document before the page's own scripts, so the shim is
            // already in place when a page loads and survives navigation. postMessage stringifies
            // its argument, so the host receives JSON.
            await page.EvaluateExpressionOnNewDocumentAsync("window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: m => window.__hostPost(JSON.stringify(m)) };");
            return new PageBrowser(profile, browser, page);
        }

        public Task GoToAsync(string address) => Page.GoToAsync(address);

        /// <summary>As ExecuteScriptAsync in WebView2: the script's value as JSON, "null" when it has none.</summary>
        public async Task<string?> ExecuteScriptAsync(string script)
            => await Page.EvaluateFunctionAsync<string>("s => JSON.stringify((0, eval)(s)) ?? 'null'", script);

        /// <summary>
        /// The browser is closed first, so the profile folder is no longer in use when it is
        /// deleted.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _browser.CloseAsync();
            _profile.Dispose();
        }
    }
}
