/*
 * Builds the page and script strings for a WebView2 preview of Markdown and code. RendererPage is
 * a hidden page that loads markdown-it and highlight.js from PreviewResources.LibraryHost and
 * defines window.pyPreviewRender. RenderRequest builds the script text that calls that function
 * with JSON-encoded arguments, so it finds nothing to call until RendererPage has loaded and sent
 * its ready message. The HTML that pyPreviewRender returns is the kind of already-rendered body
 * that Document wraps in a standalone page. That page gets a Content-Security-Policy and CSS
 * colored from a PreviewPalette.
 */
using System.Text.Json;
namespace PyEditor.Core.Editor;

/// <summary>
/// In pyPreviewRender, kind 'code' returns highlight.js markup when its language is registered and
/// otherwise only escapes &amp;, &lt; and &gt;; any other kind renders as Markdown with raw HTML
/// and linkify on, falling back to an escaped pre block if markdown-it is missing or throws. The
/// output is parsed into a template, script, iframe, object and embed elements are removed, and a
/// list item starting with a bracket marker gets a disabled checkbox: '[x] done' yields a checked
/// box and ' done', but '[x]done' is unchanged because whitespace must follow. Each pre code block
/// is highlighted, ignoring its errors.
/// </summary>
public static class MarkdownPreviewHtml
{
    /// <summary>
    /// The page runs its scripts from the library host, then posts a ready message so that render
    /// calls wait until pyPreviewRender exists.
    /// </summary>
    public static string RendererPage => $$"""
        <!doctype html><html><head><meta charset="utf-8">
        <script src="https://{{PreviewResources.LibraryHost}}/lib/markdown-it.min.js"></script>
        <script src="https://{{PreviewResources.LibraryHost}}/highlight/highlight.min.js"></script>
        </head><body><script>
        (() => {
          const escape = s => s.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');
          window.pyPreviewRender = (source, kind, language) => {
            if (kind === 'code') {
              try {
                if (window.hljs && hljs.getLanguage(language)) return hljs.highlight(source, { language }).value;
              } catch (_) { }
              return escape(source);
            }
            let html;
            try { html = window.markdownit ? markdownit({ html: true, linkify: true }).render(source) : '<pre>' + escape(source) + '</pre>'; }
            catch (_) { html = '<pre>' + escape(source) + '</pre>'; }
            const template = document.createElement('template');
            template.innerHTML = html;
            template.content.querySelectorAll('script,iframe,object,embed').forEach(node => node.remove());
            template.content.querySelectorAll('li').forEach(li => {
              const parent = li.firstElementChild && li.firstElementChild.tagName === 'P' ? li.firstElementChild : li;
              const node = parent.firstChild;
              const match = node && node.nodeType === Node.TEXT_NODE && /^\[([ xX])\]\s+/.exec(node.textContent);
              if (!match) return;
              const input = document.createElement('input');
              input.type = 'checkbox'; input.disabled = true;
              if (match[1].toLowerCase() === 'x') { input.checked = true; input.setAttribute('checked', ''); }
              node.textContent = ' ' + node.textContent.substring(match[0].length);
              parent.insertBefore(input, node);
            });
            if (window.hljs) template.content.querySelectorAll('pre code').forEach(block => {
              try { hljs.highlightElement(block); } catch (_) { }
            });
            return template.innerHTML;
          };
          window.chrome.webview.postMessage('pyeditor-preview-renderer-ready');
        })();
        </script></body></html>
        """;
    /// <summary>
    /// Each argument is JSON-serialized, so quotes and line breaks in the source arrive as JS
    /// string literals and cannot break out of the call.
    /// </summary>
    public static string RenderRequest(string source, string kind = "markdown", string language = "python") => $"window.pyPreviewRender({JsonSerializer.Serialize(source)}, {JsonSerializer.Serialize(kind)}, {JsonSerializer.Serialize(language)})";
    /// <summary>
    /// The body is inserted unescaped, so it must already be rendered or escaped HTML. The policy
    /// stops all scripts, plugins, frames and fetches in the shown page, while stylesheets and
    /// images may still load.
    /// </summary>
    public static string Document(string body, PreviewPalette palette) => $$"""
        <!doctype html><html><head><meta charset="utf-8"><title>Py Editor Preview</title>
        <meta http-equiv="Content-Security-Policy" content="script-src 'none'; object-src 'none'; frame-src 'none'; connect-src 'none'; form-action 'none'">
        <link rel="stylesheet" href="https://{{PreviewResources.LibraryHost}}/highlight/styles/github-dark.min.css">
        <style>
          body { font-family: 'Segoe UI', sans-serif; color: #E6EDF3; background: {{palette.Background}}; padding: 8px 18px; line-height: 1.55; font-size: 14px; }
          a { color: {{palette.Accent}}; }
          code, pre { font-family: 'Cascadia Mono', Consolas, monospace; background: rgba(255,255,255,.06); border-radius: 6px; }
          code { padding: 1px 5px; } pre { padding: 10px 12px; overflow-x: auto; } pre code { padding: 0; background: none; }
          pre code.hljs { background: transparent; }
          h1, h2 { border-bottom: 1px solid rgba(255,255,255,.12); padding-bottom: 4px; }
          table { border-collapse: collapse; } td, th { border: 1px solid rgba(255,255,255,.15); padding: 4px 8px; }
          blockquote { border-left: 3px solid {{palette.Gold}}; margin-left: 0; padding-left: 12px; color: #8B98A5; }
          img { max-width: 100%; } input[type="checkbox"]:checked { accent-color: #2997ff; opacity: 1; }
          .cell { margin: 10px 0; } .code { border: 1px solid rgba(255,255,255,.10); border-radius: 8px; overflow: hidden; }
          .prompt { font: 11px Consolas, monospace; color: {{palette.Gold}}; padding: 4px 10px 0; }
          .output { border-top: 1px solid rgba(255,255,255,.08); background: rgba(0,0,0,.18); }
          .output.error { color: #F2706B; } .output img { display: block; padding: 8px; background: white; }
          .omitted, .empty { color: #8B98A5; font-style: italic; }
        </style></head><body>{{body}}</body></html>
        """;
}
