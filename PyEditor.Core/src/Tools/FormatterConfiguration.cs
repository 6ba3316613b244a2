/*
 * Lists the Black and isort configuration that Ruff would skip: matching tables in pyproject.toml,
 * including dotted subtables such as [tool.isort.sections], and an .editorconfig file. A missing
 * pyproject reads as empty text.
 */
using System.Text.RegularExpressions;

namespace PyEditor.Core.Tools;

public static class FormatterConfiguration
{
    /// <summary>Sections and files Black and isort would read but Ruff ignores.</summary>
    public static IReadOnlyList<string> IgnoredConfigurationNames(string root)
    {
        var ignored = new List<string>();
        var pyproject = Path.Combine(root, "pyproject.toml");
        var text = File.Exists(pyproject) ? File.ReadAllText(pyproject) : "";
        foreach (var tool in new[] { "black", "isort" })
        {
            // The pattern is anchored to a whole line, so a header counts only when it stands
            // alone apart from indentation and a trailing comment.
            var pattern = @"^\s*\[tool\." + tool + @"(?:\.[^\]\r\n]+)?\]\s*(?:#.*)?$";
            if (Regex.IsMatch(text, pattern, RegexOptions.Multiline))
                ignored.Add("[tool." + tool + "]");
        }
        if (File.Exists(Path.Combine(root, ".editorconfig")))
            ignored.Add(".editorconfig");
        return ignored;
    }
}
