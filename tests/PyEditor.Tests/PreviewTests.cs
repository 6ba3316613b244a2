/*
 * Renders a Markdown file and a Jupyter notebook through the real renderer page in headless
 * Chromium, reusing PageTests' PageBrowser and Folder. The serve function answers renderer.html
 * from RendererPage, answers preview.html from the mutable shown string, and sends library files
 * to the markdown asset folder. Once the renderer has posted ready, the local Render function
 * sends a RenderRequest and unwraps the JSON result, and NotebookPreview.BodyAsync uses Render to
 * render the cells. The resulting body is wrapped by Document, placed in shown and loaded as
 * preview.html so its cells, omitted outputs and image can be counted in the live page.
 */
using System.Text;
using System.Text.Json;
using PyEditor.Core.Editor;
using PyEditor.Core.Jupyter;

namespace PyEditor.Tests;

/// <summary>
/// The Preview panel's rendering in Debian's Chromium: the renderer page turns a Markdown file and
/// a notebook's cells into HTML, and the shown page is the Document built around it.
/// </summary>
public sealed class PreviewTests
{
    /// <summary>
    /// Base64 image data placed under image/png in the execute_result. The shown page's img must
    /// load it, which is checked through naturalWidth.
    /// </summary>
    private const string Pixel = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    [Fact]
    public async Task AMarkdownFileAndANotebookRenderIntoTheShownPage()
    {
        using var project = new TempFolder();
        // The README contains a script tag that rendering must drop and a python fence that must
        // come back highlighted.
        var readme = project.Write("README.md", "# Project\n\n<script>alert(1)</script>\n\n```python\nimport os\n```\n");
        // The notebook uses a cell source both as a list of strings and as a single string. Its
        // outputs cover four types: a stream, an image with a text/plain fallback, an unknown MIME
        // type, and an error traceback with ANSI escapes and angle brackets.
        var notebook = project.Write("analysis.ipynb", JsonSerializer.Serialize(new
        {
            metadata = new { kernelspec = new { language = "python" } },
            nbformat = 4,
            cells = new object[]
            {
                new { cell_type = "markdown", source = new[] { "## Results\n", "Some *text*" } },
                new
                {
                    cell_type = "code", execution_count = 3, source = "import math\nprint(math.pi)",
                    outputs = new object[]
                    {
                        new { output_type = "stream", name = "stdout", text = new[] { "3.14\n" } },
                        new { output_type = "execute_result", data = new Dictionary<string, object> { ["image/png"] = Pixel, ["text/plain"] = "<Figure>" } },
                        new { output_type = "display_data", data = new Dictionary<string, object> { ["application/vnd.custom+json"] = new { } } },
                        new { output_type = "error", ename = "ValueError", evalue = "bad", traceback = new[] { "\u001b[0;31mValueError\u001b[0m: bad <x>" } },
                    },
                },
            },
        }));

        var messages = new List<string>();
        // The serve lambda reads this variable at request time, so assigning it later changes what
        // preview.html returns.
        string shown = "";
        var libraries = PageTests.Folder(PreviewResources.LibraryHost, Path.Combine(AppContext.BaseDirectory, "Assets", "markdown"));
        await using var browser = await PageTests.PageBrowser.StartAsync(
            uri => PreviewResources.IsPage(uri.ToString(), "renderer.html") ? (Encoding.UTF8.GetBytes(MarkdownPreviewHtml.RendererPage), "text/html")
                : PreviewResources.IsPage(uri.ToString(), "preview.html") ? (Encoding.UTF8.GetBytes(shown), "text/html")
                : libraries(uri),
            json => { lock (messages) messages.Add(json); });
        await browser.GoToAsync($"https://{PreviewResources.PageHost}/renderer.html");
        // This loop uses the same 50 ms polling limited to 10 seconds as PageTests.Until.
        for (var waited = 0; !messages.Contains("\"pyeditor-preview-renderer-ready\""); waited += 50)
        {
            Assert.True(waited < 10_000, "The renderer page did not report ready.");
            await Task.Delay(50);
        }
        // The result comes back as JSON from ExecuteScriptAsync and is deserialized into the HTML
        // string.
        async Task<string> Render(string source, string kind, string language) =>
            JsonSerializer.Deserialize<string>((await browser.ExecuteScriptAsync(MarkdownPreviewHtml.RenderRequest(source, kind, language)))!)!;

        var markdown = await Render(File.ReadAllText(readme), "markdown", "python");
        Assert.Contains("<h1>Project</h1>", markdown);
        Assert.DoesNotContain("<script>", markdown);
        Assert.Contains("<span class=\"hljs-keyword\">import</span>", markdown);

        // BodyAsync receives Render as its renderer for the cell sources.
        var body = await NotebookPreview.BodyAsync(File.ReadAllText(notebook), Render);
        Assert.Contains("<h2>Results</h2>", body);
        // The cell's execution_count of 3 becomes the In [3]: prompt.
        Assert.Contains("<div class=\"prompt\">In [3]:</div>", body);
        Assert.Contains("<span class=\"hljs-keyword\">import</span> math", body);
        Assert.Contains("<pre class=\"output\">3.14\n</pre>", body);
        // The traceback loses its ANSI escapes and has its angle brackets escaped.
        Assert.Contains("<pre class=\"output error\">ValueError: bad &lt;x&gt;</pre>", body);
        // The unknown MIME type is named in the body rather than rendered.
        Assert.Contains("application/vnd.custom+json", body);
        // Because image/png is present, the text/plain fallback must not appear.
        Assert.DoesNotContain("&lt;Figure&gt;", body);

        shown = MarkdownPreviewHtml.Document(body, new PreviewPalette("#0D1117", "#58A6FF", "#E3B341"));
        await browser.GoToAsync($"https://{PreviewResources.PageHost}/preview.html");
        // The expected values are two cells, one omitted output (the unknown MIME type) and an
        // image with a naturalWidth of 1.
        Assert.Equal("[2,1,1]", await browser.ExecuteScriptAsync(
            "[document.querySelectorAll('.cell').length, document.querySelectorAll('.output.omitted').length, document.querySelector('.output img').naturalWidth]"));

        // An empty cell list gives a fixed message, and JSON that cannot be parsed gives a "cannot
        // be read" message rather than an exception.
        Assert.Equal("<p class=\"empty\">This notebook has no cells.</p>", await NotebookPreview.BodyAsync("{\"cells\": []}", Render));
        Assert.StartsWith("<p class=\"empty\">This notebook cannot be read", await NotebookPreview.BodyAsync("{", Render));
    }
}
