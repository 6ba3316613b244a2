/*
 * Splits a command-line string into arguments using the same backslash and double-quote rules that
 * Quote writes. Split is a lazy iterator that builds one argument at a time in a shared buffer,
 * with a quoted flag (inside quotes, whitespace is kept) and a hasToken flag (an argument has
 * started, even an empty one). Quote returns a value unchanged when it needs no quoting, and
 * otherwise wraps it in quotes with escaping that Split undoes.
 */
using System.Text;
using PyEditor.Core.Localization;

namespace PyEditor.Core.Processes;

public static class ArgumentText
{
    /// <summary>
    /// Splits shell-style arguments with Windows CommandLineToArgvW quoting rules.
    /// </summary>
    public static IEnumerable<string> Split(string text)
    {
        var token = new StringBuilder();
        var quoted = false;
        var hasToken = false;
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (hasToken)
                {
                    yield return token.ToString();
                    token.Clear();
                    hasToken = false;
                }
                continue;
            }

            hasToken = true;
            // A run of backslashes is read as a whole. Before a quote, each pair becomes one
            // backslash, and an odd one left over makes the quote literal. With an even count, the
            // quote toggles quoting instead. For example, three backslashes and a quote give one
            // backslash and a literal quote.
            if (c == '\\')
            {
                var start = index;
                while (index < text.Length && text[index] == '\\')
                    index++;
                var count = index - start;
                if (index < text.Length && text[index] == '"')
                {
                    token.Append('\\', count / 2);
                    if (count % 2 == 1)
                    {
                        token.Append('"');
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                    continue;
                }
                // Backslashes that are not followed by a quote are kept as they are.
                token.Append('\\', count);
                // Continue at the delimiter after backslashes without separately handling it below.
                index--;
                continue;
            }

            // Quotes are never added to the token. Because hasToken is already set, an input of
            // two quotes still yields one empty argument.
            if (c == '"')
            {
                quoted = !quoted;
                continue;
            }
            token.Append(c);
        }
        // An unclosed quote simply ends the last argument.
        if (hasToken) yield return token.ToString();
    }

    public static string Quote(string value)
    {
        // An empty value falls through and becomes two quotes, so it still survives Split as an
        // argument.
        if (value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"'))
            return value;
        var result = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                slashes++;
                continue;
            }
            // Backslashes before a quote are doubled, plus one more to escape the quote. For
            // example, a\" becomes "a\\\"" once the closing quote is added.
            result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            result.Append(c);
            slashes = 0;
        }
        // Trailing backslashes are doubled so that the closing quote is not escaped.
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }
}
