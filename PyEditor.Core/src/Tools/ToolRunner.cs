/*
 * Builds and runs external Python tooling for one project: a syntax check, ruff lint, format and
 * import sorting, mypy, Pyright, pytest, coverage and package builds. Several runners go through
 * PythonModuleCommandAsync, which checks the interpreter, probes for the module and can borrow it
 * from the bundled toolchain; ruff and Pyright use executables chosen directly. Whole-project
 * runners return a ToolOutcome with parsed diagnostics, test results or coverage, or a
 * not-available outcome carrying a reason instead of launching anything. Formatting and import
 * sorting return rewritten text or a reason, without touching disk. Temporary report files are
 * deleted in finally blocks.
 */
using System.Text.Json;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using PyEditor.Core.Testing;

namespace PyEditor.Core.Tools;

/// <summary>
/// Runs the project's static-analysis, test, coverage, and packaging tools.
/// Everything executes through the project's Python, and each entry point
/// degrades gracefully when its tool is not installed.
/// </summary>
public sealed class ToolRunner
{
    /// <summary>
    /// Timeout for whole-project runs; formatting and import sorting use 60 seconds instead.
    /// </summary>
    private static readonly TimeSpan LongTask = TimeSpan.FromMinutes(20);

    private readonly ProjectStore _project;
    private readonly InterpreterResolution _interpreter;
    private readonly BundledToolchain _toolchain;

    public ToolRunner(ProjectStore project, InterpreterResolution interpreter, BundledToolchain toolchain)
    {
        _project = project;
        _interpreter = interpreter;
        _toolchain = toolchain;
    }

    public string ProjectRoot => _project.Root;

    /// <summary>Resolves <c>python -m module</c> or reports why it cannot run.</summary>
    public async Task<(ProcessCommand? Command, string? Reason)> PythonModuleCommandAsync(
        string module, IEnumerable<string> arguments, string? packageName = null)
    {
        if (!_interpreter.IsAvailable)
            return (null, _interpreter.Problem);
        // Built before the probe so the toolchain fallback below can extend its PYTHONPATH.
        var env = PythonLaunch.BaseEnvironment(_project.Root, ProjectDiscovery.SourcePath(_project.Root));
        if (!await EnvironmentProbe.HasModuleAsync(_interpreter.Executable!, module))
        {
            // A module missing from the interpreter is borrowed from the toolchain only when the
            // interpreter is the bundled runtime too. Otherwise the reason names packageName if
            // given, else the module.
            if (!_interpreter.UsesBundledRuntime || !_toolchain.HasPythonModule(module))
                return (null, ToolUnavailableText.Describe(packageName ?? module, _interpreter.Description));
            // Toolchain modules go after any existing PYTHONPATH entries, joined with the platform
            // separator, so existing entries are searched first.
            env["PYTHONPATH"] = (env.TryGetValue("PYTHONPATH", out var existing) && existing is not null ? existing + Path.PathSeparator : "")
                + _toolchain.PythonPath;
        }
        var args = new List<string> { "-m", module };
        args.AddRange(arguments);
        return (new ProcessCommand(_interpreter.Executable!, args) { WorkingDirectory = _project.Root, Environment = env }, null);
    }

    public string? RuffExecutable()
    {
        // The project environment's ruff.exe wins only while that environment is the active
        // interpreter; otherwise the bundled copy is used, which may be null.
        var projectRuff = Path.Combine(_project.EnvironmentPath, "Scripts", "ruff.exe");
        if (_interpreter.Mode == InterpreterMode.ProjectEnvironment && File.Exists(projectRuff))
            return projectRuff;
        return _toolchain.Ruff;
    }

    /// <summary>
    /// Native parser check without executing any project code. This is the
    /// portable equivalent of <c>python -m compileall</c>.
    /// </summary>
    public async Task<ToolOutcome> SyntaxCheckAsync(CancellationToken cancellationToken = default)
    {
        if (!_interpreter.IsAvailable)
            return ToolOutcome.NotAvailable("compile", _interpreter.Problem!);
        // The script compiles each file without importing or running it, so module-level code
        // never executes. It skips environment, cache and build folders and prints one JSON object
        // per failing file on stdout. The file count goes to stderr so it never reaches the
        // parser.
        // The project root is passed as argv[1], so the script text stays constant and the path
        // needs no quoting inside it.
        var command = new ProcessCommand(_interpreter.Executable!, ["-c", ToolScripts.SyntaxCheck, _project.Root])
        {
            WorkingDirectory = _project.Root,
            Environment = PythonLaunch.BaseEnvironment(),
        };
        var result = await ProcessRunner.RunAsync(command, LongTask, cancellationToken: cancellationToken);
        return new ToolOutcome("compile", result,
            DiagnosticParsers.ParseSyntaxCheck(result.StandardOutput),
            "python -m py_compile (all files)");
    }

    public async Task<ToolOutcome> RuffCheckAsync(bool fix = false, CancellationToken cancellationToken = default)
    {
        var executable = RuffExecutable();
        if (executable is null)
            return ToolOutcome.NotAvailable("ruff", AppText.T("Ruff is not available. Install ruff in the project environment."));
        // JSON output is what ParseRuff reads; --no-cache keeps ruff from writing a cache into the
        // project.
        var arguments = new List<string> { "check", "--output-format", "json", "--no-cache" };
        if (fix) arguments.Add("--fix");
        arguments.Add(".");
        var command = new ProcessCommand(executable, arguments) { WorkingDirectory = _project.Root };
        var result = await ProcessRunner.RunAsync(command, LongTask, cancellationToken: cancellationToken);
        return new ToolOutcome("ruff", result,
            DiagnosticParsers.ParseRuff(result.StandardOutput, _project.Root), command.DisplayText);
    }

    /// <summary>Formats source without touching disk. Returns null when no formatter is installed.</summary>
    public async Task<(string? Formatted, string? Reason)> FormatAsync(
        string filePath, string content, CancellationToken cancellationToken = default)
    {
        var executable = RuffExecutable();
        // Ruff is preferred, and black through the project's Python is the fallback. Both read the
        // source from stdin, while --stdin-filename supplies the path for configuration and
        // messages.
        if (executable is not null)
        {
            var result = await ProcessRunner.RunAsync(new ProcessCommand(executable,
                ["format", "--stdin-filename", filePath, "-"])
            {
                WorkingDirectory = _project.Root,
                StandardInput = content,
            }, timeout: TimeSpan.FromSeconds(60), cancellationToken: cancellationToken);
            // On failure no text is returned, and the trimmed stderr becomes the reason.
            return result.Succeeded ? (result.StandardOutput, null) : (null, result.StandardError.Trim());
        }
        var (command, reason) = await PythonModuleCommandAsync("black", ["-q", "--stdin-filename", filePath, "-"]);
        if (command is null)
            return (null, reason);
        // The with expression copies the resolved command and adds the buffer as standard input.
        var formatted = await ProcessRunner.RunAsync(command with { StandardInput = content },
            timeout: TimeSpan.FromSeconds(60), cancellationToken: cancellationToken);
        return formatted.Succeeded ? (formatted.StandardOutput, null) : (null, formatted.StandardError.Trim());
    }

    /// <summary>Sorts imports without touching disk. Returns null when no import sorter is installed.</summary>
    public async Task<(string? Organized, string? Reason)> OrganizeImportsAsync(
        string filePath, string content, CancellationToken cancellationToken = default)
    {
        var executable = RuffExecutable();
        if (executable is not null)
        {
            var result = await ProcessRunner.RunAsync(new ProcessCommand(executable,
                ["check", "--select", "I", "--fix", "--quiet", "--exit-zero", "--stdin-filename", filePath, "-"])
            {
                WorkingDirectory = _project.Root,
                StandardInput = content,
            }, timeout: TimeSpan.FromSeconds(60), cancellationToken: cancellationToken);
            return result.Succeeded ? (result.StandardOutput, null) : (null, result.StandardError.Trim());
        }
        var (command, reason) = await PythonModuleCommandAsync("isort", ["-q", "-"]);
        if (command is null)
            return (null, reason);
        var organized = await ProcessRunner.RunAsync(command with { StandardInput = content },
            timeout: TimeSpan.FromSeconds(60), cancellationToken: cancellationToken);
        // isort writes through Python's text-mode stdout, which on Windows turns each "\n" into "\r\n".
        return organized.Succeeded ? (Text.TextFileCodec.Normalize(organized.StandardOutput), null) : (null, organized.StandardError.Trim());
    }

    public async Task<ToolOutcome> MypyAsync(CancellationToken cancellationToken = default)
    {
        // These flags keep each finding on one uncolored line with its column, the shape ParseMypy
        // reads.
        var (command, reason) = await PythonModuleCommandAsync(
            "mypy", ["--show-column-numbers", "--no-error-summary", "--no-color-output", "--hide-error-context", "."]);
        if (command is null)
            return ToolOutcome.NotAvailable("mypy", reason!);
        var result = await ProcessRunner.RunAsync(command, LongTask, cancellationToken: cancellationToken);
        return new ToolOutcome("mypy", result,
            DiagnosticParsers.ParseMypy(result.StandardOutput, _project.Root), command.DisplayText);
    }

    public async Task<ToolOutcome> PyrightAsync(CancellationToken cancellationToken = default)
    {
        var node = _toolchain.Node;
        var cli = _toolchain.PyrightCli;
        if (node is null || cli is null)
            return ToolOutcome.NotAvailable("analyze", AppText.T("The bundled Pyright analyzer is not installed."));
        // Pyright runs as a Node script. Handing it the interpreter lets it resolve that Python's
        // installed packages; without one the flag is omitted.
        var args = new List<string> { cli, "--outputjson" };
        var python = _interpreter.Executable;
        if (python is not null) args.AddRange(["--pythonpath", python]);
        args.Add(_project.Root);
        var command = new ProcessCommand(node, args) { WorkingDirectory = _project.Root };
        var result = await ProcessRunner.RunAsync(command, LongTask, cancellationToken: cancellationToken);
        return new ToolOutcome("analyze", result,
            DiagnosticParsers.ParsePyright(result.StandardOutput, _project.Root), "pyright --outputjson");
    }

    public async Task<ToolOutcome> PytestAsync(string? target = null, CancellationToken cancellationToken = default)
    {
        // A GUID-named report in the temp folder keeps concurrent runs from reading each other's
        // results.
        var report = Path.Combine(Path.GetTempPath(), $"pyeditor-junit-{Guid.NewGuid():N}.xml");
        // -rA adds a summary line for every outcome; the junit_family override pins the report
        // layout JUnitParser reads.
        var arguments = new List<string> { "-q", "--color=no", "-rA", "--junitxml=" + report, "-o", "junit_family=xunit1" };
        // Null runs the whole project; otherwise target is passed to pytest as a path or test id.
        if (target is not null) arguments.Add(target);
        var (command, reason) = await PythonModuleCommandAsync("pytest", arguments);
        if (command is null)
            return ToolOutcome.NotAvailable("test", reason!);

        TestRunSummary? summary = null;
        ProcessResult result;
        try
        {
            result = await ProcessRunner.RunAsync(command, LongTask, cancellationToken: cancellationToken);
            // pytest can exit before writing the report; the outcome then carries an empty test
            // summary.
            if (File.Exists(report))
                summary = JUnitParser.Parse(await File.ReadAllTextAsync(report, cancellationToken), _project.Root);
        }
        finally
        {
            // Runs on cancellation or failure too; File.Delete does not throw when the file was
            // never written.
            File.Delete(report);
        }
        return new ToolOutcome("test", result, Array.Empty<Diagnostic>(), command.DisplayText)
        {
            Tests = summary ?? new TestRunSummary(Array.Empty<TestCaseResult>()),
        };
    }

    public async Task<ToolOutcome> CoverageAsync(CancellationToken cancellationToken = default)
    {
        // The data file and its JSON export share one unique temp prefix, so both can be removed
        // afterwards.
        var data = Path.Combine(Path.GetTempPath(), $"pyeditor-coverage-{Guid.NewGuid():N}");
        var json = data + ".json";
        // pytest runs as a module under measurement, limited to the project and skipping virtual
        // environments, site-packages and the bundled toolchain.
        var (run, reason) = await PythonModuleCommandAsync(
            "coverage", ["run", "--data-file=" + data, "--source=.",
                "--omit=*/.venv/*,*/venv/*,*/site-packages/*,*/IDE-Toolchain/*", "-m", "pytest", "-q", "--color=no"]);
        if (run is null)
            return ToolOutcome.NotAvailable("coverage", reason!);

        CoverageReport? report = null;
        ProcessResult result;
        try
        {
            result = await ProcessRunner.RunAsync(run, LongTask, cancellationToken: cancellationToken);
            // The export runs after the tests with its own 2-minute limit; if it is unavailable or
            // fails, Coverage stays null while the test result is still returned.
            var (export, _) = await PythonModuleCommandAsync("coverage", ["json", "--data-file=" + data, "-o", json, "-q"]);
            if (export is not null && (await ProcessRunner.RunAsync(export,
                    timeout: TimeSpan.FromMinutes(2), cancellationToken: cancellationToken)).Succeeded)
                report = ParseCoverage(await File.ReadAllTextAsync(json, cancellationToken), _project.Root);
        }
        finally
        {
            File.Delete(data);
            File.Delete(json);
        }
        return new ToolOutcome("coverage", result, Array.Empty<Diagnostic>(), run.DisplayText) { Coverage = report };
    }

    public static CoverageReport ParseCoverage(string json, string projectRoot)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Expects coverage.py's JSON layout; GetProperty throws KeyNotFoundException when a key is
        // absent.
        var totals = root.GetProperty("totals").GetProperty("percent_covered").GetDouble();
        var files = new List<CoverageFile>();
        foreach (var pair in root.GetProperty("files").EnumerateObject())
        {
            var summary = pair.Value.GetProperty("summary");
            // Per-file keys are relative to the project root and become full paths here.
            files.Add(new CoverageFile(
                Path.GetFullPath(Path.Combine(projectRoot, pair.Name)),
                summary.GetProperty("percent_covered").GetDouble(),
                summary.GetProperty("num_statements").GetInt32(),
                summary.GetProperty("missing_lines").GetInt32(),
                pair.Value.GetProperty("missing_lines").EnumerateArray().Select(v => v.GetInt32()).ToList()));
        }
        // Sorted ascending, so the least-covered files come first.
        return new CoverageReport(totals, files.OrderBy(f => f.Percent).ToList());
    }

    public async Task<ToolOutcome> BuildPackageAsync(CancellationToken cancellationToken = default)
    {
        // A build needs pyproject.toml or setup.py at the root, and this is checked before probing
        // for the build module.
        if (!File.Exists(Path.Combine(_project.Root, "pyproject.toml"))
            && !File.Exists(Path.Combine(_project.Root, "setup.py")))
            return ToolOutcome.NotAvailable("package", AppText.T("Add a pyproject.toml to build a distribution."));
        var (command, reason) = await PythonModuleCommandAsync("build", ["--outdir", "dist", "."], packageName: "build");
        if (command is null)
            return ToolOutcome.NotAvailable("package", reason!);
        var result = await ProcessRunner.RunAsync(command, LongTask, cancellationToken: cancellationToken);
        return new ToolOutcome("package", result, Array.Empty<Diagnostic>(), command.DisplayText);
    }
}

/// <summary>Turns a missing-tool reason into a user-facing explanation.</summary>
public static class ToolUnavailableText
{
    /// <summary>
    /// PackageFrom parses messages of this shape, so this wording must match the template used
    /// there.
    /// </summary>
    public static string Describe(string package, string interpreter) =>
        AppText.F($"{package} is not installed in {interpreter}. Install it from the Packages panel.");

    /// <summary>Recovers the package name from a message built by <see cref="Describe"/>.</summary>
    public static string? PackageFrom(string reason)
    {
        // The sentence and its placement are localized, so the names are
        // recovered structurally: escape the current translation, put the
        // package name into its first slot, and leave the location free.
        var pattern = System.Text.RegularExpressions.Regex.Escape(AppText.T("{0} is not installed in {1}. Install it from the Packages panel."))
            .Replace(System.Text.RegularExpressions.Regex.Escape("{0}"), "(?<package>[A-Za-z0-9_.-]+)")
            .Replace(System.Text.RegularExpressions.Regex.Escape("{1}"), ".+?");
        // The match is anchored at both ends and culture-invariant; if it runs past one second,
        // RegexMatchTimeoutException is thrown. If the translation is the English sentence, a
        // reason reading mypy is not installed in the project environment. Install it from the
        // Packages panel. yields mypy.
        var match = System.Text.RegularExpressions.Regex.Match(
            reason, "^" + pattern + "$", System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
        // A message of any other shape returns null.
        return match.Success ? match.Groups["package"].Value : null;
    }
}
