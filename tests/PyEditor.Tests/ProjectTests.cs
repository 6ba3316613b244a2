/*
 * Covers project persistence and the helper rules built on it. The tests reopen projects through
 * ProjectStore.Open with AppPaths and ProjectCatalog, and check shared configuration, discovery,
 * templates, path rules, tab order and the diagnostic parsers. Each test gets its own TempFolder,
 * deleted by Dispose. AppPaths points at a data folder inside that TempFolder, so saved state and
 * recent entries stay within it.
 */
using PyEditor.Core.Debugging;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Projects;
using PyEditor.Core.Python;

namespace PyEditor.Tests;

/// <summary>Opening, saving and creating projects, their layout, and the path and parser rules the jobs rest on.</summary>
public sealed class ProjectTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder.
    /// </summary>
    readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// A new AppPaths is built on each access, but always on the same data root.
    /// </summary>
    AppPaths Paths => new(Path.Combine(_folder.Path, "data"));

    [Fact]
    public void A_project_reopens_with_its_saved_state_layout_and_recent_entry()
    {
        // Writing the file creates the shop folder, whose path becomes the project root.
        var root = Path.GetDirectoryName(_folder.Write("shop/main.py", "print('hi')\n"))!;
        var catalog = new ProjectCatalog(Paths.DataRoot);
        var project = ProjectStore.Open(root, Paths, catalog);
        var main = Path.Combine(root, "main.py");
        project.State.OpenFiles.Add(main);
        project.State.Breakpoints[main] = [new BreakpointSpec(1, Condition: "True")];
        project.State.InterpreterMode = InterpreterMode.ProjectEnvironment;
        project.Save();
        // The window state is saved apart from Save and read back through LoadWindowState.
        project.SaveWindowState(new WindowState { Width = 1000, BottomVisible = true, BottomTool = "tests" });

        // A new catalog ensures that everything below is read back from disk.
        var reopened = ProjectStore.Open(root, Paths, new ProjectCatalog(Paths.DataRoot));
        Assert.Equal([main], reopened.State.OpenFiles);
        Assert.Equal("True", Assert.Single(reopened.State.Breakpoints[main]).Condition);
        Assert.Equal(InterpreterMode.ProjectEnvironment, reopened.State.InterpreterMode);
        Assert.Equal((1000, true, "tests"), (reopened.LoadWindowState().Width, reopened.LoadWindowState().BottomVisible, reopened.LoadWindowState().BottomTool));
        // Each open gets its own InstanceId, even for the same root.
        Assert.NotEqual(project.InstanceId, reopened.InstanceId);
        Assert.Equal(root, Assert.Single(new ProjectCatalog(Paths.DataRoot).RecentProjects).LastKnownPath);
    }

    [Fact]
    public void Discovery_finds_a_src_layout_its_tests_entry_points_and_requirements()
    {
        // The [tool.black] section holds a decoy requires-python, and only the [project] value,
        // ">=3.10", may be picked up.
        _folder.Write("p/pyproject.toml", "[tool.black]\nrequires-python = \"no\"\n\n[project]\nname = \"p\"\nrequires-python = \">=3.10\"\n");
        _folder.Write("p/src/p/__init__.py", "");
        _folder.Write("p/src/p/__main__.py", "");
        _folder.Write("p/tests/test_p.py", "");
        _folder.Write("p/requirements-dev.txt", "");
        // The file under .venv must not be counted: the three Python files expected are the ones
        // under src and tests.
        _folder.Write("p/.venv/lib/site.py", "");
        var root = Path.Combine(_folder.Path, "p");

        var structure = ProjectDiscovery.Discover(root);
        Assert.Equal(Path.Combine(root, "src"), structure.SourcePath);
        Assert.Equal(Path.Combine(root, "tests"), structure.TestsPath);
        Assert.Equal(">=3.10", structure.RequiredPythonVersion);
        // Entry points are given relative to the root, with forward slashes.
        Assert.Equal(["src/p/__main__.py"], structure.EntryPoints);
        Assert.Equal(["requirements-dev.txt"], structure.RequirementFiles);
        Assert.True(structure.UsesPytest && structure.HasPyproject);
        Assert.Equal(3, structure.PythonFileCount);
    }

    [Fact]
    public async Task A_new_package_project_opens_and_its_tests_pass()
    {
        // "My App 2" becomes the package folder my_app_2.
        var root = ProjectTemplates.CreateProject(_folder.Path, "My App 2", ProjectTemplateKind.Package);

        Assert.True(File.Exists(Path.Combine(root, "src", "my_app_2", "__main__.py")));
        Assert.Equal(ProjectTemplates.PythonRequirement(ProjectTemplateKind.Package), ProjectPythonRequirement.Read(root).Specifier);
        // pytest runs through ToolRunnerTests.Open, and the template's tests must give one pass
        // and no failures.
        var outcome = await ToolRunnerTests.Open(_folder, root).Runner.PytestAsync();
        Assert.Equal((1, 0), (outcome.Tests!.Passed, outcome.Tests.Cases.Count - outcome.Tests.Passed));
        // Creating a project a second time under the same name throws IOException, even with a
        // different template kind.
        Assert.Throws<IOException>(() => ProjectTemplates.CreateProject(_folder.Path, "My App 2", ProjectTemplateKind.Empty));
    }

    [Fact]
    public void A_shared_configuration_seeds_a_first_open_and_a_newer_schema_is_refused()
    {
        var root = Path.GetDirectoryName(_folder.Write("team/app.py", ""))!;
        var first = ProjectStore.Open(root, Paths, new ProjectCatalog(Paths.DataRoot));
        first.State.EnvironmentDirectory = "env/py";
        first.State.RunConfigurations.Add(RunConfiguration.ForScript(Path.Combine(root, "app.py"), root));
        first.CreateSharedConfiguration(replace: false);

        // Another user's data root: no saved state, so the shared file is all there is.
        var clone = ProjectStore.Open(root, new AppPaths(Path.Combine(_folder.Path, "other")), new ProjectCatalog(Paths.DataRoot));
        // The relative "env/py" from the shared file resolves against the project root.
        Assert.Equal(Path.Combine(root, "env", "py"), clone.EnvironmentPath);
        Assert.Equal(Path.Combine(root, "app.py"), clone.State.RunConfigurations.Last().ScriptPath);

        // A schemaVersion of 99 in the shared file makes Open throw IOException rather than read
        // it.
        File.WriteAllText(Path.Combine(root, ".pyeditor", "project.json"), "{\"schemaVersion\": 99}");
        Assert.Throws<IOException>(() => ProjectStore.Open(root, Paths, new ProjectCatalog(Paths.DataRoot)));
    }

    [Fact]
    public void Renaming_a_folder_moves_the_state_kept_for_files_inside_it()
    {
        var state = new ProjectWorkspaceState();
        var old = Path.Combine(_folder.Path, "lib");
        // libx.py starts with "lib" but is not inside the lib folder, so remapping must leave it
        // alone.
        state.OpenFiles = [Path.Combine(old, "a.py"), Path.Combine(_folder.Path, "libx.py")];
        state.Breakpoints[Path.Combine(old, "sub", "b.py")] = [new BreakpointSpec(3)];

        state.RemapPaths(old, Path.Combine(_folder.Path, "core"));
        Assert.Equal([Path.Combine(_folder.Path, "core", "a.py"), Path.Combine(_folder.Path, "libx.py")], state.OpenFiles);
        // The nested sub/b.py key moves along with its folder.
        Assert.Equal(Path.Combine(_folder.Path, "core", "sub", "b.py"), Assert.Single(state.Breakpoints.Keys));
    }

    [Fact]
    public void Path_rules_keep_siblings_and_escapes_out()
    {
        // Containment is decided by whole path segments: /a/bc is not inside /a/b, and a folder
        // does not count as inside itself.
        Assert.False(ProjectPaths.IsInside("/a/bc/x.py", "/a/b"));
        Assert.False(ProjectPaths.IsInside("/a/b/", "/a/b"));
        // A folder relative to itself is ".", a sibling gives null, and dot segments are
        // normalised away.
        Assert.Equal(".", "/a/b".Relative("/a/b/"));
        Assert.Null("/a/bc".Relative("/a/b"));
        Assert.Equal(Path.Combine("b", "c.py"), "/a/./b/c.py".Relative("/a"));
        // Paths that climb out of the root, absolute paths, drive-letter paths and the empty
        // string are all rejected.
        foreach (var bad in new[] { "../venv", "a/../../x", "/abs", "C:\\x", "" })
            Assert.Throws<ProjectConfigurationException>(() => ProjectPaths.ValidateRelative(bad));
        ProjectPaths.ValidateRelative("env/.venv");
        var tabs = new List<string> { "/p/a.py", "/p/b.py" };
        // Index 2 lies outside a two-item list, so Move returns false and leaves the list as it
        // was. Moving b.py to index 0 returns true and reorders the list.
        Assert.False(OpenFileOrder.Move(tabs, "/p/a.py", 2));
        Assert.True(OpenFileOrder.Move(tabs, "/p/b.py", 0));
        Assert.Equal(["/p/b.py", "/p/a.py"], tabs);
    }

    [Fact]
    public void Parsers_read_drive_letters_notes_codeless_ruff_findings_and_reject_text()
    {
        // The Windows path keeps its drive letter despite the colon, and the code is read after
        // the double space. The note line has no column, so it gets column 1 and Information
        // severity.
        var mypy = DiagnosticParsers.ParseMypy("C:\\p\\a.py:3:5: error: Bad  [misc]\nb.py:7: note: See here\nFound 1 error\n", "/root");
        Assert.EndsWith("a.py", mypy[0].File);
        Assert.Equal((3, 5, "misc"), (mypy[0].Line, mypy[0].Column, mypy[0].Code));
        Assert.Equal((7, 1, DiagnosticSeverity.Information), (mypy[1].Line, mypy[1].Column, mypy[1].Severity));

        // A finding whose code is null, such as a syntax error, becomes an Error, and a coded rule
        // becomes a Warning. The rule URL is kept.
        var ruff = DiagnosticParsers.ParseRuff("""
            [{"code": null, "message": "SyntaxError: Expected ')'", "filename": "/r/a.py", "location": {"row": 2, "column": 7}, "url": null},
             {"code": "F401", "message": "`os` imported but unused", "filename": "/r/b.py", "location": {"row": 1, "column": 8}, "url": "https://docs.astral.sh/ruff/rules/unused-import"}]
            """, "/r");
        Assert.Equal([DiagnosticSeverity.Error, DiagnosticSeverity.Warning], ruff.Select(d => d.Severity));
        Assert.EndsWith("unused-import", ruff[1].Url);

        // Plain error text that is not the expected output gives an empty list rather than an
        // exception.
        Assert.Empty(DiagnosticParsers.ParsePyright("node: command failed", "/r"));
        Assert.Empty(DiagnosticParsers.ParseRuff("error: unexpected argument", "/r"));
        // TracebackPattern exposes the file and line as named groups.
        var frame = DiagnosticParsers.TracebackPattern.Match("  File \"/r/main.py\", line 12, in <module>");
        Assert.Equal(("/r/main.py", "12"), (frame.Groups["file"].Value, frame.Groups["line"].Value));
    }
}
