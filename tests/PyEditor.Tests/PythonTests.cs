/*
 * Checks interpreter resolution and environment tooling against the test machine's real Python.
 * PythonInterpreterResolver chooses the bundled runtime, the project's venv, the default
 * environment or a custom path, or reports a Problem. VirtualEnvironmentManager creates real venvs
 * in temp folders, and EnvironmentProbe reads their version and modules. ProjectDependencies finds
 * the imports a project lacks and plans their install, and Win32Wheels checks requirement names
 * and a PE header.
 */
using PyEditor.Core.Projects;
using PyEditor.Core.Python;
using PyEditor.Desktop;

namespace PyEditor.Tests;

public sealed class PythonTests
{
    [Fact]
    public async Task A_project_runs_with_the_bundled_python_its_venv_or_a_custom_one_and_each_is_probed()
    {
        using var folder = new TempFolder();
        // This test uses AppServices' shared Paths and Catalog rather than its own.
        var project = ProjectStore.Open(Directory.CreateDirectory(Path.Combine(folder.Path, "demo")).FullName, AppServices.Paths, AppServices.Catalog);
        // The default environment folder does not exist yet, so Bundled mode resolves to
        // TestMachine.Python itself.
        var interpreters = new PythonInterpreterResolver(TestMachine.Python, Path.Combine(folder.Path, "DefaultEnvironment"));

        var bundled = interpreters.Resolve(project);
        Assert.Equal((InterpreterMode.Bundled, TestMachine.Python, true), (bundled.Mode, bundled.Executable, bundled.UsesBundledRuntime));

        project.State.InterpreterMode = InterpreterMode.ProjectEnvironment;
        // ProjectEnvironment mode reports a Problem until the venv has been created.
        Assert.NotNull(interpreters.Resolve(project).Problem);
        // Creating the venv with pip set to false leaves pip out, which the check below depends
        // on.
        var created = await VirtualEnvironmentManager.CreateAsync(interpreters.BaseInterpreter()!, project.EnvironmentPath, pip: false);
        Assert.True(created.Succeeded, created.CombinedOutput);
        var venv = interpreters.Resolve(project);
        Assert.True(venv.IsAvailable, venv.Problem);
        var info = await EnvironmentProbe.ProbeAsync(venv.Executable!);
        // The venv must report the same version as its base Python.
        Assert.Equal((await ProjectPythonRequirement.ProbeVersionAsync(TestMachine.Python), "CPython", true),
            (info!.Version, info.Implementation, info.IsVirtualEnvironment));
        Assert.True(await EnvironmentProbe.HasModuleAsync(venv.Executable!, "json"));
        Assert.False(await EnvironmentProbe.HasModuleAsync(venv.Executable!, "pip"));

        project.State.InterpreterMode = InterpreterMode.Custom;
        project.State.CustomInterpreterPath = TestMachine.Python;
        var custom = interpreters.Resolve(project);
        Assert.Equal((TestMachine.Python, false), (custom.Executable, custom.UsesBundledRuntime));
        // A plain interpreter chosen as Custom is not a virtual environment.
        Assert.False((await EnvironmentProbe.ProbeAsync(custom.Executable!))!.IsVirtualEnvironment);
    }

    [Fact]
    public async Task The_imports_a_project_lacks_are_found_and_planned_unless_it_declares_its_dependencies()
    {
        using var folder = new TempFolder();
        folder.Write("helper.py", "VALUE = 1\n");
        folder.Write("app.py", """
            import json, os.path
            import helper
            from sklearn import svm
            import pyeditor_absent.part
            try:
                import ujson
            except ImportError:
                ujson = None
            if False:
                import winreg
            from . import sibling
            """);

        // The assertion leaves out the standard library, the local helper, the import guarded by
        // try/except, the one under if False and the relative import. sklearn maps to
        // scikit-learn, and pyeditor_absent.part counts as its top-level name.
        Assert.Equal(["pyeditor_absent", "scikit-learn"], await ProjectDependencies.MissingAsync(folder.Path, TestMachine.Python));
        var plan = await ProjectDependencies.PlanAsync(folder.Path, TestMachine.Python);
        Assert.Empty(plan.RequirementFiles);
        Assert.Equal(["pyeditor_absent", "scikit-learn"], plan.Packages);

        folder.Write("requirements.txt", "scikit-learn\n");
        // Once a requirements file exists, the plan lists that file.
        Assert.Equal(["requirements.txt"], (await ProjectDependencies.PlanAsync(folder.Path, TestMachine.Python)).RequirementFiles);
    }

    [Fact]
    public async Task A_bundled_project_runs_in_the_default_environment_once_it_exists_and_still_sees_the_bundled_packages()
    {
        using var folder = new TempFolder();
        var shared = Path.Combine(folder.Path, "DefaultEnvironment");
        var interpreters = new PythonInterpreterResolver(TestMachine.Python, shared);

        // Once this environment exists, Bundled mode runs projects in it.
        var created = await VirtualEnvironmentManager.CreateAsync(TestMachine.Python, shared, true, pip: false);

        Assert.True(created.Succeeded, created.CombinedOutput);
        var resolved = interpreters.Resolve(InterpreterMode.Bundled, Path.Combine(folder.Path, ".venv"), null);
        // The executable becomes the default environment's Python, yet UsesBundledRuntime stays
        // true.
        Assert.Equal((interpreters.DefaultEnvironmentPython(), true), (resolved.Executable, resolved.UsesBundledRuntime));
        // debugpy being importable from the new environment shows that the bundled packages are
        // still visible.
        Assert.True(await EnvironmentProbe.HasModuleAsync(resolved.Executable!, "debugpy"));
    }

    [Fact]
    public void An_interpreter_that_cannot_be_found_is_reported_with_its_reason()
    {
        // With no bundled Python and no default environment, every mode below has to fail.
        var interpreters = new PythonInterpreterResolver(null, "/nonexistent/DefaultEnvironment");

        // Each resolution must be unavailable with a non-empty Problem, including a custom path
        // that is only whitespace.
        Assert.All([
            interpreters.Resolve(InterpreterMode.Bundled, "/nonexistent/.venv", null),
            interpreters.Resolve(InterpreterMode.ProjectEnvironment, "/nonexistent/.venv", null),
            interpreters.Resolve(InterpreterMode.Custom, "/nonexistent/.venv", "/nonexistent/python3"),
            interpreters.Resolve(InterpreterMode.Custom, "/nonexistent/.venv", " ")],
            resolution => Assert.False(resolution.IsAvailable || string.IsNullOrEmpty(resolution.Problem)));
    }

    [Fact]
    public void Packages_without_32_bit_Windows_wheels_are_known_by_their_normalised_name_and_a_win32_python_by_its_header()
    {
        using var folder = new TempFolder();
        // The smallest PE header: "MZ", the header offset at 0x3C, then "PE\0\0" and the i386 machine type.
        var header = new byte[0x46];
        // The byte at 0x3C holds 0x40, where the signature is written next.
        header[0] = (byte)'M'; header[1] = (byte)'Z'; header[0x3C] = 0x40;
        "PE\0\0"u8.CopyTo(header.AsSpan(0x40)); header[0x44] = 0x4C; header[0x45] = 0x01;
        var win32 = Path.Combine(folder.Path, "python.exe");
        File.WriteAllBytes(win32, header);

        // Names match after normalising, so Scikit_Learn>=1.4 is caught. Matching strings come
        // back unchanged and in their input order.
        Assert.Equal(["Scikit_Learn>=1.4", "pandas"], Win32Wheels.UnavailableIn(["Scikit_Learn>=1.4", "numpy", "pandas", "requests[socks]"]));
        Assert.True(Win32Wheels.IsWin32Interpreter(win32));
        // The test machine's own Python is not read as a 32-bit Windows executable.
        Assert.False(Win32Wheels.IsWin32Interpreter(TestMachine.Python));
    }
}
