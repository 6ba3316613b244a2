/*
 * Turns JUnit-style XML into a TestRunSummary, with one TestCaseResult per testcase element found
 * anywhere in the document. Each case takes its name, classname and time, and an outcome from
 * whichever of the failure, error or skipped children it has. Its location starts from the file
 * and line attributes. For failed and errored cases, that location is then replaced by a
 * "path.py:N:" frame taken from the failure text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PyEditor.Core.Projects;

namespace PyEditor.Core.Testing;

public static class JUnitParser
{
    static string Resolve(string file, string root)
    {
        // Backslashes are turned into the platform separator, so report paths written
        // Windows-style still resolve on other systems; malformed paths give null instead of
        // throwing.
        try { return Path.GetFullPath(Path.Combine(root, file.Replace(
            '\\', Path.DirectorySeparatorChar))); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
            or PathTooLongException) { return null; }
    }

    public static TestRunSummary Parse(string xml, string projectRoot)
    {
        var doc = XDocument.Parse(xml);
        var cases = new List<TestCaseResult>();
        foreach (var el in doc.Descendants("testcase"))
        {
            var fail = el.Element("failure");
            var error = el.Element("error");
            var skip = el.Element("skipped");
            // When several children are present, failure wins over error, and error wins over
            // skipped.
            var outcome = fail != null ? TestOutcome.Failed
                : error != null ? TestOutcome.Error
                : skip != null ? TestOutcome.Skipped
                : TestOutcome.Passed;
            var detail = fail ?? error ?? skip;
            var file = (string)el.Attribute("file");
            var resolvedFile = file == null ? null : Resolve(file, projectRoot);
            // The attribute value gets one added, so line="9" becomes 10. Frame lines taken from
            // the failure text below are used as written.
            int? line = int.TryParse((string)el.Attribute("line"), out var l) ? l + 1 : null;
            if (outcome is TestOutcome.Failed or TestOutcome.Error)
            {
                var frames = Regex.Matches(detail?.Value ?? "",
                    @"^(?<file>(?:[A-Za-z]:)?[^\r\n:]+\.py):(?<line>\d+):",
                    RegexOptions.Multiline)
                    .Select(m => (file: Resolve(m.Groups["file"].Value.Trim(), projectRoot),
                        line: int.TryParse(m.Groups["line"].Value, out var v) ? v : 0))
                    .Where(m => m.line > 0 && m.file != null).ToList();
                // The last frame in the case's own file is preferred. Failing that, the last frame
                // inside the project root is used; the default tuple has a null file, which means
                // no match.
                var exact = frames.LastOrDefault(m => resolvedFile != null &&
                    ProjectPaths.PathsEqual(m.file, resolvedFile));
                var sameProject = exact.file != null ? exact : frames.LastOrDefault(m =>
                    ProjectPaths.IsInside(m.file, projectRoot));
                if (sameProject.file != null)
                {
                    resolvedFile = sameProject.file;
                    line = sameProject.line;
                }
            }
            // The time is parsed with the invariant culture, so "0.25" reads the same under any
            // locale; a missing or unparsable time becomes 0.
            cases.Add(new TestCaseResult((string)el.Attribute("name") ?? "",
                (string)el.Attribute("classname") ?? "", outcome,
                double.TryParse((string)el.Attribute("time"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var t) ? t : 0)
            {
                Message = (string)detail?.Attribute("message"),
                Details = detail?.Value,
                File = resolvedFile,
                Line = line
            });
        }
        return new TestRunSummary(cases);
    }
}
