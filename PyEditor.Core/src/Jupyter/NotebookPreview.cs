using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PyEditor.Core.Localization;

namespace PyEditor.Core.Jupyter;

/// <summary>
/// Turns a notebook (.ipynb, nbformat 4) into the body of <see cref="Editor.MarkdownPreviewHtml.Document"/>,
/// using the classes its stylesheet defines: a <c>cell</c> per cell, a <c>code</c> box with its
/// <c>prompt</c> and <c>output</c>s, <c>output error</c> for tracebacks, <c>omitted</c> for output
/// the preview cannot show and <c>empty</c> for a notebook without cells. Markdown and code are
/// rendered by the preview's renderer page, which sanitises Markdown and highlights code, so the
/// caller passes that page's render call as <c>render(source, kind, language)</c>.
/// </summary>
public static partial class NotebookPreview
{
    public static async Task<string> BodyAsync(string json, Func<string, string, string, Task<string>> render)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException error)
        {
            return Empty(AppText.F($"This notebook cannot be read: {error.Message}"));
        }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cells", out var cells) || cells.ValueKind != JsonValueKind.Array)
                return Empty(AppText.T("This notebook cannot be read: it has no list of cells."));
            if (cells.GetArrayLength() == 0)
                return Empty(AppText.T("This notebook has no cells."));
            var language = Language(root);
            var body = new StringBuilder();
            foreach (var cell in cells.EnumerateArray())
            {
                var source = Text(cell, "source");
                switch (cell.TryGetProperty("cell_type", out var type) ? type.GetString() : null)
                {
                    case "markdown":
                        body.Append("<div class=\"cell markdown\">").Append(await render(source, "markdown", language)).Append("</div>");
                        break;
                    case "code":
                        var count = cell.TryGetProperty("execution_count", out var number) && number.ValueKind == JsonValueKind.Number ? number.GetInt32().ToString() : " ";
                        body.Append("<div class=\"cell\"><div class=\"code\"><div class=\"prompt\">In [").Append(count).Append("]:</div>")
                            .Append("<pre><code class=\"hljs\">").Append(await render(source, "code", language)).Append("</code></pre>");
                        if (cell.TryGetProperty("outputs", out var outputs) && outputs.ValueKind == JsonValueKind.Array)
                            foreach (var output in outputs.EnumerateArray())
                                body.Append(await OutputAsync(output, render, language));
                        body.Append("</div></div>");
                        break;
                    default:
                        // Raw cells are shown as the text they hold.
                        body.Append("<div class=\"cell\"><pre>").Append(WebUtility.HtmlEncode(source)).Append("</pre></div>");
                        break;
                }
            }
            return body.ToString();
        }
    }

    private static async Task<string> OutputAsync(JsonElement output, Func<string, string, string, Task<string>> render, string language)
    {
        switch (output.TryGetProperty("output_type", out var type) ? type.GetString() : null)
        {
            case "stream":
                var error = output.TryGetProperty("name", out var name) && name.GetString() == "stderr";
                return Pre(Text(output, "text"), error);
            case "error":
                var traceback = output.TryGetProperty("traceback", out var lines) && lines.ValueKind == JsonValueKind.Array
                    ? string.Join("\n", lines.EnumerateArray().Select(line => line.GetString()))
                    : $"{Text(output, "ename")}: {Text(output, "evalue")}";
                return Pre(traceback, true);
            case "execute_result" or "display_data" when output.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object:
                // The richest kind the preview can show safely wins; HTML and scripts are left out
                // because the shown page runs no scripts and trusts no markup it did not sanitise.
                foreach (var image in new[] { "image/png", "image/jpeg", "image/gif" })
                    if (data.TryGetProperty(image, out _))
                        return $"<div class=\"output\"><img src=\"data:{image};base64,{Regex.Replace(Text(data, image), @"\s", "")}\"></div>";
                if (data.TryGetProperty("image/svg+xml", out _))
                    return $"<div class=\"output\"><img src=\"data:image/svg+xml;base64,{Convert.ToBase64String(Encoding.UTF8.GetBytes(Text(data, "image/svg+xml")))}\"></div>";
                if (data.TryGetProperty("text/markdown", out _))
                    return "<div class=\"output\">" + await render(Text(data, "text/markdown"), "markdown", language) + "</div>";
                if (data.TryGetProperty("text/plain", out _))
                    return Pre(Text(data, "text/plain"), false);
                var kinds = string.Join(", ", data.EnumerateObject().Select(property => property.Name));
                return $"<div class=\"output omitted\">{WebUtility.HtmlEncode(AppText.F($"Output not shown in the preview ({kinds})"))}</div>";
            default:
                return "";
        }
    }

    /// <summary>Output text with the terminal colour codes IPython puts in tracebacks removed.</summary>
    private static string Pre(string text, bool error) =>
        $"<pre class=\"output{(error ? " error" : "")}\">{WebUtility.HtmlEncode(AnsiEscape().Replace(text, ""))}</pre>";

    private static string Empty(string message) => $"<p class=\"empty\">{WebUtility.HtmlEncode(message)}</p>";

    /// <summary>The kernel's language for highlighting code cells; Python when the notebook does not say.</summary>
    private static string Language(JsonElement root) =>
        root.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object
        && (metadata.TryGetProperty("language_info", out var info) && info.ValueKind == JsonValueKind.Object && info.TryGetProperty("name", out var name)
            || metadata.TryGetProperty("kernelspec", out info) && info.ValueKind == JsonValueKind.Object && info.TryGetProperty("language", out name))
        && name.GetString() is { Length: > 0 } language
            ? language
            : "python";

    /// <summary>nbformat keeps multi-line text either as one string or as a list of lines.</summary>
    private static string Text(JsonElement element, string property) =>
        !element.TryGetProperty(property, out var value) ? ""
        : value.ValueKind == JsonValueKind.Array ? string.Concat(value.EnumerateArray().Select(part => part.GetString()))
        : value.ValueKind == JsonValueKind.String ? value.GetString()!
        : value.ToString();

    [GeneratedRegex(@"\x1B\[[0-9;]*[A-Za-z]")]
    private static partial Regex AnsiEscape();
}
