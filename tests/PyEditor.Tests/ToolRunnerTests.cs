/*
 * Runs ToolRunner jobs with real Python tools on small projects and checks the diagnostics,
 * formatting, test and coverage results they return. Open builds a ProjectStore with its own data
 * root inside the test folder, forces a custom interpreter, resolves it and links a toolchain
 * folder, then hands all three to a ToolRunner. Project writes files under project/ and returns
 * that root. BuildPackageTests sets pip variables in the process environment, so it runs in a
 * collection with parallelization disabled.
 */
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using PyEditor.Core.Testing;
using PyEditor.Core.Tools;

namespace PyEditor.Tests;

/// <summary>The tool jobs of the Problems and Tests panels, run through ToolRunner with Debian's Python tools and npm's pyright.</summary>
public sealed class ToolRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and Dispose
    /// removes it afterwards.
    /// </summary>
    readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>Opens the folder as a project that runs /usr/bin/python3, the way a window builds its ToolRunner.</summary>
    internal static (ToolRunner Runner, ProjectStore Project) Open(TempFolder folder, string root)
    {
        // A data root inside the test folder keeps the project catalog and environments out of the
        // shared AppServices data root.
        var paths = new AppPaths(Path.Combine(folder.Path, "data"));
        var project = ProjectStore.Open(root, paths, new ProjectCatalog(paths.DataRoot));
        // Custom mode together with CustomInterpreterPath points the resolver at the system
        // python3.
        project.State.InterpreterMode = InterpreterMode.Custom;
        project.State.CustomInterpreterPath = TestMachine.Python;
        var interpreter = new PythonInterpreterResolver(null, paths.DefaultEnvironmentDirectory).Resolve(project);
        // The toolchain folder is per test too; Assemble links node and pyright into it and keeps
        // anything already there.
        var toolchain = TestToolchain.Assemble(Path.Combine(folder.Path, "toolchain"));
        return (new ToolRunner(project, interpreter, toolchain), project);
    }

    string Project(params (string Path, string Content)[] files)
    {
        // Each path is relative to project/, and Write creates any parent folders such as pkg or
        // tests.
        foreach (var (path, content) in files) _folder.Write(Path.Combine("project", path), content);
        return Path.Combine(_folder.Path, "project");
    }

    [Fact]
    public async Task Syntax_check_reports_each_broken_file_and_skips_environments()
    {
        // broken.py under .venv is invalid as well, but only bad.py may be reported.
        var root = Project(("good.py", "x = 1\n"), ("pkg/bad.py", "x = 1\ndef f(:\n    pass\n"), (".venv/lib/broken.py", "def (\n"));
        var outcome = await Open(_folder, root).Runner.SyntaxCheckAsync();

        var problem = Assert.Single(outcome.Diagnostics);
        Assert.Equal(Path.Combine(root, "pkg", "bad.py"), problem.File);
        Assert.Equal((2, DiagnosticSeverity.Error), (problem.Line, problem.Severity));
        Assert.StartsWith("SyntaxError", problem.Message);
    }

    [Fact]
    public async Task Mypy_reports_type_errors_with_file_line_column_and_code()
    {
        var root = Project(("calc.py", "def double(x: int) -> int:\n    return str(x)\n"));
        var outcome = await Open(_folder, root).Runner.MypyAsync();

        var problem = Assert.Single(outcome.Diagnostics);
        // Column 12 is where str(x) starts in the line, after four spaces and return plus a space.
        Assert.Equal((Path.Combine(root, "calc.py"), 2, 12), (problem.File, problem.Line, problem.Column));
        Assert.Equal((DiagnosticSeverity.Error, "return-value"), (problem.Severity, problem.Code));
    }

    [Fact]
    public async Task Pyright_reports_diagnostics_from_the_bundled_analyzer()
    {
        var root = Project(("app.py", "import os\n\ncount: int = \"three\"\nprint(os.sep, undefined_name)\n"));
        var outcome = await Open(_folder, root).Runner.PyrightAsync();

        // Unavailable is null when the bundled pyright ran.
        Assert.Null(outcome.Unavailable);
        Assert.Contains(outcome.Diagnostics, d => d is { Line: 3, Column: 14, Severity: DiagnosticSeverity.Error, Source: "pyright" }
            && d.File == Path.Combine(root, "app.py"));
        Assert.Contains(outcome.Diagnostics, d => d is { Line: 4, Column: 15 } && d.Message.Contains("undefined_name"));
    }

    [Fact]
    public async Task Without_ruff_lint_is_unavailable_and_black_and_isort_format_the_buffer()
    {
        var root = Project(("main.py", ""));
        var runner = Open(_folder, root).Runner;

        // Without ruff the lint job reports a reason in Unavailable instead of diagnostics.
        Assert.NotNull((await runner.RuffCheckAsync()).Unavailable);
        var path = Path.Combine(root, "main.py");
        // Formatting works on the text passed in, not on main.py on disk, which stays empty;
        // reason is null on success.
        var (formatted, reason) = await runner.FormatAsync(path, "x=[1,2 ,3]\ndef f( a ):\n  return a\n");
        Assert.Null(reason);
        Assert.Equal("x = [1, 2, 3]\n\n\ndef f(a):\n    return a\n", formatted);
        // Imports are sorted, os before sys, and the rest of the text is kept as it was.
        var (organized, _) = await runner.OrganizeImportsAsync(path, "import sys\nimport os\n\nprint(os, sys)\n");
        Assert.Equal("import os\nimport sys\n\nprint(os, sys)\n", organized);
    }

    [Fact]
    public async Task Pytest_results_place_a_failure_at_its_assertion()
    {
        var root = Project(("calc.py", "def add(a, b):\n    return a + b\n"),
            ("tests/test_calc.py", "from calc import add\n\n\ndef test_add():\n    assert add(1, 2) == 3\n\n\ndef test_wrong():\n    assert add(2, 2) == 5\n"));
        var outcome = await Open(_folder, root).Runner.PytestAsync();

        // test_add passes and test_wrong fails, so there is one of each.
        Assert.Equal((1, 1), (outcome.Tests!.Passed, outcome.Tests.Failed));
        var failure = Assert.Single(outcome.Tests.Cases, c => c.Outcome == TestOutcome.Failed);
        Assert.Equal(("test_wrong", Path.Combine(root, "tests", "test_calc.py"), 9), (failure.DisplayName, failure.File, failure.Line));
    }

    [Fact]
    public async Task Coverage_reports_percent_and_missing_lines_per_file()
    {
        var root = Project(("calc.py", "def sign(x):\n    if x < 0:\n        return -1\n    return 1\n"),
            ("tests/test_calc.py", "from calc import sign\n\n\ndef test_positive():\n    assert sign(5) == 1\n"));
        // Only test_positive runs, so sign never takes the x < 0 branch.
        var outcome = await Open(_folder, root).Runner.CoverageAsync();

        var calc = Assert.Single(outcome.Coverage!.Files, f => f.File == Path.Combine(root, "calc.py"));
        Assert.Equal([3], calc.MissingLines);
        Assert.Equal(75, calc.Percent);
    }
}

/// <summary>
/// Tests that set variables in the test process's environment, which every child process inherits,
/// run alone so no other test's pip sees them.
/// </summary>
[CollectionDefinition(nameof(ProcessEnvironment), DisableParallelization = true)]
public sealed class ProcessEnvironment;

/// <summary>
/// Joining this collection keeps the test from running alongside others while the PIP_ variables
/// are set for child processes.
/// </summary>
[Collection(nameof(ProcessEnvironment))]
public sealed class BuildPackageTests
{
    [Fact]
    public async Task Build_makes_a_wheel_and_an_sdist_in_dist()
    {
        using var folder = new TempFolder();
        folder.Write("project/pyproject.toml", "[build-system]\nrequires = [\"setuptools>=61\"]\nbuild-backend = \"setuptools.build_meta\"\n\n[project]\nname = \"tiny\"\nversion = \"0.1.0\"\n");
        folder.Write("project/src/tiny/__init__.py", "");
        var root = Path.Combine(folder.Path, "project");
        // python -m build installs setuptools into an isolated environment; pip takes it from Debian's wheels.
        Environment.SetEnvironmentVariable("PIP_NO_INDEX", "1");
        Environment.SetEnvironmentVariable("PIP_FIND_LINKS", "/usr/share/python-wheels");
        // The variables are cleared in finally, so they are removed even when the build throws.
        try
        {
            var outcome = await ToolRunnerTests.Open(folder, root).Runner.BuildPackageAsync();
            // The combined output is the assertion message, so a failed build shows what it
            // printed.
            Assert.True(outcome.Process.Succeeded, outcome.Process.CombinedOutput);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PIP_NO_INDEX", null);
            Environment.SetEnvironmentVariable("PIP_FIND_LINKS", null);
        }
        // The file names come from name and version in pyproject.toml: tiny and 0.1.0.
        Assert.Equal(["tiny-0.1.0-py3-none-any.whl", "tiny-0.1.0.tar.gz"],
            Directory.GetFiles(Path.Combine(root, "dist")).Select(Path.GetFileName).Order());
    }
}
