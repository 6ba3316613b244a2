using System.Text.Json;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;

namespace PyEditor.Core.Tools;

/// <summary>
/// Profiles a script with the standard library's cProfile: the script runs under
/// <c>python -m cProfile -o &lt;file&gt;</c>, then a small pstats script turns the saved statistics
/// into JSON. Nothing is installed and the project is not touched.
/// </summary>
public static class Profiler
{
    /// <summary>
    /// Prints the statistics file given as the first argument as one JSON object. pstats keys
    /// each function by (file, line, name) and holds (primitive calls, calls, own time,
    /// cumulative time, callers); total_tt is the profiled time.
    /// </summary>
    private const string StatsScript = """
import json, pstats, sys
stats = pstats.Stats(sys.argv[1])
entries = [{"file": file, "line": line, "function": name, "primitive": primitive, "calls": calls, "own": own, "cumulative": cumulative}
           for (file, line, name), (primitive, calls, own, cumulative, _) in stats.stats.items()]
print(json.dumps({"calls": stats.total_calls, "time": stats.total_tt, "entries": entries}))
""";

    /// <summary>
    /// Runs the script with the project's environment (its source folder on PYTHONPATH, then the
    /// run configuration's variables) and reads the report. Throws InvalidOperationException,
    /// with the program's output, when there is no interpreter or no statistics were written.
    /// </summary>
    public static async Task<ProfileReport> RunAsync(
        string? python, string script, IReadOnlyList<string> args, string cwd, string projectRoot,
        CancellationToken cancellationToken, IReadOnlyDictionary<string, string> environment)
    {
        if (python is null)
            throw new InvalidOperationException(AppText.T("No Python interpreter is available."));
        var statsFile = Path.Combine(Path.GetTempPath(), $"pyeditor-profile-{Guid.NewGuid():N}.prof");
        try
        {
            var variables = PythonLaunch.BaseEnvironment(projectRoot, ProjectDiscovery.SourcePath(projectRoot));
            // Configuration variables come last, so they override the base ones of the same name.
            foreach (var (name, value) in environment)
                variables[name] = value;
            var run = await ProcessRunner.RunAsync(
                new ProcessCommand(python, ["-m", "cProfile", "-o", statsFile, script, .. args])
                {
                    WorkingDirectory = cwd,
                    Environment = variables,
                },
                cancellationToken: cancellationToken);
            // cProfile writes its file even when the script raises, but not when it could not
            // start (no such file, a syntax error).
            if (!File.Exists(statsFile) || new FileInfo(statsFile).Length == 0)
                throw new InvalidOperationException(run.CombinedOutput.Length > 0
                    ? run.CombinedOutput
                    : AppText.T("cProfile wrote no statistics."));
            var read = await ProcessRunner.RunAsync(
                new ProcessCommand(python, ["-c", StatsScript, statsFile]), cancellationToken: cancellationToken);
            if (!read.Succeeded)
                throw new InvalidOperationException(read.CombinedOutput);
            using var document = JsonDocument.Parse(read.StandardOutput);
            var root = document.RootElement;
            var entries = root.GetProperty("entries").EnumerateArray().Select(e => new ProfileEntry(
                e.GetProperty("function").GetString() ?? "",
                e.GetProperty("file").GetString() ?? "",
                e.GetProperty("line").GetInt32(),
                e.GetProperty("calls").GetInt64(),
                e.GetProperty("primitive").GetInt64(),
                e.GetProperty("own").GetDouble(),
                e.GetProperty("cumulative").GetDouble())).ToList();
            return new ProfileReport(entries, root.GetProperty("time").GetDouble(), root.GetProperty("calls").GetInt64(),
                run.ExitCode, run.CombinedOutput);
        }
        finally
        {
            File.Delete(statsFile);
        }
    }
}
