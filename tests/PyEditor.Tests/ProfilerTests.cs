/*
 * Runs Profiler.RunAsync on small scripts with the test machine's Python and checks the resulting
 * report. The report has to hold the exit code, the captured output and per-function entries with
 * location and call counts, even when the script raises. A script that cannot compile makes
 * RunAsync throw instead of returning a report.
 */
using PyEditor.Core.Tools;

namespace PyEditor.Tests;

public sealed class ProfilerTests
{
    [Fact]
    public async Task ProfilesAScriptWithTheConfigurationsEnvironment()
    {
        using var folder = new TempFolder();
        var script = folder.Write("work.py",
            "import os\n\ndef work(n):\n    return sum(range(n))\n\nfor _ in range(3):\n    work(10000)\nprint(os.environ['GREETING'])\n");

        // The environment dictionary hands GREETING to the script, and the printed "hello" shows
        // that it arrived.
        var report = await Profiler.RunAsync(TestMachine.Python, script, [], folder.Path, folder.Path, default,
            new Dictionary<string, string> { ["GREETING"] = "hello" });

        Assert.Equal(0, report.ExitCode);
        Assert.Contains("hello", report.Output);
        var work = Assert.Single(report.Entries, e => e.Function == "work");
        Assert.Equal((script, 3, 3L, false), (work.File, work.Line, work.Calls, work.IsBuiltin));
        Assert.Equal("work.py:3", work.Location);
        Assert.Contains(report.Entries, e => e.IsBuiltin && e.Function.Contains("sum"));
        // TotalCalls must be at least 3 because work alone accounts for three calls.
        Assert.True(report.TotalCalls >= 3 && report.Duration > 0);
    }

    [Fact]
    public async Task AFailingScriptKeepsItsReportAndAScriptThatCannotRunHasNone()
    {
        using var folder = new TempFolder();
        var failing = folder.Write("fail.py", "def broken():\n    raise ValueError('bad input')\n\nbroken()\n");
        var report = await Profiler.RunAsync(TestMachine.Python, failing, [], folder.Path, folder.Path, default,
            new Dictionary<string, string>());
        // The uncaught ValueError gives exit code 1, yet the report still lists the entries
        // profiled before the exception.
        Assert.Equal(1, report.ExitCode);
        Assert.Contains("ValueError: bad input", report.Output);
        Assert.Contains(report.Entries, e => e.Function == "broken");

        var invalid = folder.Write("invalid.py", "def (:\n");
        // The syntax error in "def (:" stops the run, and RunAsync throws with Python's
        // SyntaxError text in the message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Profiler.RunAsync(TestMachine.Python,
            invalid, [], folder.Path, folder.Path, default, new Dictionary<string, string>()));
        Assert.Contains("SyntaxError", error.Message);
    }
}
