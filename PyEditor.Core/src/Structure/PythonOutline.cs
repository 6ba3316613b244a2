using System.Text;
using System.Text.RegularExpressions;

namespace PyEditor.Core.Structure;

/// <summary>
/// The classes, functions, methods and module-level variables of a Python file, with their lines.
/// It is a small C# scanner rather than Python's ast, because the outline is rebuilt while the user
/// types: it must be fast, need no interpreter, and still work on a file that does not parse yet.
/// </summary>
public static partial class PythonOutline
{
    private static readonly HashSet<string> Keywords =
    [
        .. "False None True and as assert async await break class continue def del elif else except finally for from global if import in is lambda nonlocal not or pass raise return try while with yield".Split(' '),
    ];

    /// <summary>The top-level definitions, each holding the definitions nested in its body.</summary>
    public static IReadOnlyList<OutlineItem> Parse(string text)
    {
        var top = new List<Node>();
        var open = new Stack<Node>();
        var variables = new HashSet<string>();
        foreach (var (line, indent, code) in Statements(text))
        {
            // A statement at or left of an open definition's column ends that definition's body.
            while (open.Count > 0 && open.Peek().Indent >= indent)
                open.Pop();
            var parent = open.Count > 0 ? open.Peek() : null;
            Node? node = null;
            if (Definition().Match(code) is { Success: true } definition)
            {
                var name = definition.Groups["name"].Value;
                var rest = code[(definition.Index + definition.Length)..];
                node = definition.Groups["keyword"].Value == "class"
                    ? new Node(name, rest.TrimStart().StartsWith('(') ? Bracketed(rest) : "", OutlineKind.Class, line, indent)
                    : new Node(name, FunctionSignature(rest), parent?.Kind == OutlineKind.Class ? OutlineKind.Method : OutlineKind.Function, line, indent);
            }
            // Only assignments at the left margin are module variables; the first one names it.
            else if (parent is null && indent == 0 && Variable().Match(code) is { Success: true } variable
                && !Keywords.Contains(variable.Groups["name"].Value) && variables.Add(variable.Groups["name"].Value))
            {
                var type = variable.Groups["type"].Value.Trim();
                top.Add(new Node(variable.Groups["name"].Value, type.Length > 0 ? ": " + Tidy(type) : "", OutlineKind.Variable, line, indent));
                continue;
            }
            if (node is null) continue;
            (parent?.Children ?? top).Add(node);
            open.Push(node);
        }
        return top.Select(n => n.ToItem()).ToList();
    }

    /// <summary>Every item and its descendants, parents before children, in source order.</summary>
    public static IEnumerable<OutlineItem> Flatten(IEnumerable<OutlineItem> items) =>
        items.SelectMany(item => Flatten(item.Children).Prepend(item));

    [GeneratedRegex(@"^(?:async\s+)?(?<keyword>def|class)\s+(?<name>[A-Za-z_]\w*)")]
    private static partial Regex Definition();

    // "name = value", "name: type = value" or a bare "name: type"; "==" is a comparison.
    [GeneratedRegex(@"^(?<name>[A-Za-z_]\w*)\s*(?:(?::(?<type>[^=]+?))?\s*=(?!=)|:(?<type>[^=]+)$)", RegexOptions.Singleline)]
    private static partial Regex Variable();

    private sealed class Node(string name, string signature, OutlineKind kind, int line, int indent)
    {
        public OutlineKind Kind => kind;
        public int Indent => indent;
        public List<Node> Children { get; } = [];
        public OutlineItem ToItem() => new(name, signature, kind, line, Children.Select(c => c.ToItem()).ToList());
    }

    /// <summary>"(parameters)" plus " -> annotation" when the function declares its return type.</summary>
    private static string FunctionSignature(string rest)
    {
        var open = rest.IndexOf('(');
        if (open < 0) return "";
        var close = Closing(rest, open);
        var signature = Tidy(rest[open..(close + 1)]);
        var after = rest[(close + 1)..].TrimStart();
        if (!after.StartsWith("->")) return signature;
        var annotation = after[2..];
        var colon = Closing(annotation, -1, ':');
        return signature + " -> " + Tidy(annotation[..Math.Min(colon, annotation.Length)]);
    }

    private static string Bracketed(string rest)
    {
        var open = rest.IndexOf('(');
        return Tidy(rest[open..(Closing(rest, open) + 1)]);
    }

    /// <summary>
    /// The index of the bracket that closes the one at <paramref name="open"/> (or, with a
    /// <paramref name="stop"/> character, of that character outside brackets), skipping strings;
    /// the last index when there is none.
    /// </summary>
    private static int Closing(string text, int open, char? stop = null)
    {
        var depth = 0;
        char? quote = null;
        for (var i = open + 1; i < text.Length; i++)
        {
            var c = text[i];
            if (quote is not null)
            {
                if (c == '\\') i++;
                else if (c == quote) quote = null;
            }
            else if (c is '"' or '\'') quote = c;
            else if (c == stop && depth == 0) return i;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && --depth < 0 && stop is null) return i;
        }
        return Math.Max(text.Length - (stop is null ? 1 : 0), 0);
    }

    /// <summary>A definition written over several lines reads as one: "(\n    a,\n    b\n)" gives "(a, b)".</summary>
    private static string Tidy(string text) =>
        Regex.Replace(text.Trim(), @"\s+", " ").Replace("( ", "(").Replace(" )", ")").Replace(",)", ")");

    /// <summary>
    /// The file's logical lines: line number, indentation and code, with comments and blank lines
    /// dropped, and lines joined where a bracket, a triple-quoted string or a backslash carries
    /// the statement on. Definitions inside a docstring are therefore never seen.
    /// </summary>
    private static IEnumerable<(int Line, int Indent, string Code)> Statements(string text)
    {
        var code = new StringBuilder();
        int line = 1, start = 1, indent = 0, depth = 0;
        var atStart = true;
        char? quote = null;
        var triple = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\n') line++;
            if (quote is not null)
            {
                code.Append(c);
                if (c == '\\' && i + 1 < text.Length)
                {
                    if (text[i + 1] == '\n') line++;
                    code.Append(text[++i]);
                }
                else if (c == quote && (!triple || (i + 2 < text.Length && text[i + 1] == c && text[i + 2] == c)))
                {
                    if (triple) code.Append(c).Append(c);
                    i += triple ? 2 : 0;
                    quote = null;
                }
                // An unclosed one-line string ends at its line, as Python reports it.
                else if (c == '\n' && !triple) quote = null;
                continue;
            }
            if (c == '#')
            {
                while (i + 1 < text.Length && text[i + 1] != '\n') i++;
                continue;
            }
            if (atStart)
            {
                if (c is ' ' or '\t') { indent++; continue; }
                if (c is '\n' or '\r' or '\f') { indent = 0; continue; }
                atStart = false;
                start = line;
                code.Clear();
            }
            switch (c)
            {
                case '"' or '\'':
                    triple = i + 2 < text.Length && text[i + 1] == c && text[i + 2] == c;
                    quote = c;
                    code.Append(triple ? new string(c, 3) : c);
                    i += triple ? 2 : 0;
                    continue;
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ']' or '}':
                    depth = Math.Max(0, depth - 1);
                    break;
                // A backslash at the end of a line carries the statement on.
                case '\\' when i + 1 < text.Length && text[i + 1] is '\n' or '\r':
                    if (text[i + 1] == '\r') i++;
                    if (i + 1 < text.Length && text[i + 1] == '\n') { i++; line++; }
                    code.Append(' ');
                    continue;
                case '\r':
                    continue;
                case '\n' when depth == 0:
                    yield return (start, indent, code.ToString());
                    atStart = true;
                    indent = 0;
                    continue;
            }
            code.Append(c);
        }
        if (!atStart) yield return (start, indent, code.ToString());
    }
}
