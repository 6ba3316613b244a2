/*
 * Installs and queries packages in real virtual environments made with the test machine's Python,
 * using a small wheel that DemoWheel builds on the spot. The first test makes a venv without pip,
 * checks that listing fails with an error that PackageManager recognises as missing pip, then
 * installs pip and takes the wheel through install, list, freeze and uninstall. The second serves
 * the wheel from a local stub index, looks the package up, installs 1.0 from that index, then adds
 * 1.1 so that listing with the outdated check reports the update. The theory checks which
 * requirement strings ValidateRequirement accepts.
 */
using System.IO.Compression;
using PyEditor.Core.Packages;
using PyEditor.Core.Python;

namespace PyEditor.Tests;

public sealed class PackagesTests
{
    [Fact]
    public async Task A_venv_gets_pip_and_a_local_package_is_installed_listed_frozen_and_uninstalled()
    {
        using var folder = new TempFolder();
        var environment = Path.Combine(folder.Path, ".venv");
        // pip: false makes the environment without pip, so PipRunsAsync is false at first.
        Assert.True((await VirtualEnvironmentManager.CreateAsync(TestMachine.Python, environment, false, pip: false)).Succeeded);
        var python = PythonInterpreterResolver.VirtualEnvironmentPython(environment)!;

        Assert.False(await VirtualEnvironmentManager.PipRunsAsync(python));
        var noPip = await Assert.ThrowsAsync<InvalidOperationException>(() => PackageManager.ListAsync(python, false));
        // The exception message has to be one that IsPipMissing recognises.
        Assert.True(PackageManager.IsPipMissing(noPip.Message), noPip.Message);
        Assert.True((await PackageManager.EnsurePipAsync(python)).Succeeded);
        Assert.True(await VirtualEnvironmentManager.PipRunsAsync(python));

        var installed = await PackageManager.InstallAsync(python, DemoWheel.Build(folder.Path, "1.0"));
        Assert.True(installed.Succeeded, installed.CombinedOutput);
        Assert.Contains((await PackageManager.ListAsync(python, false)).Packages, p => p == new InstalledPackage("pyeditor-demo", "1.0"));
        Assert.Contains("pyeditor-demo", (await PackageManager.FreezeAsync(python)).StandardOutput);
        Assert.True((await PackageManager.UninstallAsync(python, "pyeditor-demo")).Succeeded);
        Assert.DoesNotContain((await PackageManager.ListAsync(python, false)).Packages, p => p.Name == "pyeditor-demo");
    }

    [Fact]
    public async Task A_package_is_looked_up_on_the_PyPI_stand_in_installed_from_its_index_and_its_update_is_listed()
    {
        using var folder = new TempFolder();
        var distributions = Directory.CreateDirectory(Path.Combine(folder.Path, "dists")).FullName;
        DemoWheel.Build(distributions, "1.0");
        using var pypi = new StubServer("pypi_server.py", distributions);
        var client = new PyPIClient(pypi.Address.ToString());

        // The lookup is given a differently spelled name and returns the normalised name
        // "pyeditor-demo" with the summary and Python requirement written into the wheel.
        Assert.Equal(new PyPIRelease("pyeditor-demo", "1.0", "A package Py Editor's tests install", ">=3.8"), await client.LookupAsync("PyEditor_Demo"));
        Assert.Null(await client.LookupAsync("no-such-package"));

        var environment = Path.Combine(folder.Path, ".venv");
        Assert.True((await VirtualEnvironmentManager.CreateAsync(TestMachine.Python, environment)).Succeeded);
        var python = PythonInterpreterResolver.VirtualEnvironmentPython(environment)!;
        // pip reads its index from its own configuration; the app's pip does the same with pip.conf.
        Environment.SetEnvironmentVariable("PIP_INDEX_URL", pypi.Address + "simple/");
        // PIP_INDEX_URL is set on the whole process, so finally clears it even when an assertion
        // fails.
        try
        {
            var installed = await PackageManager.InstallAsync(python, "pyeditor-demo==1.0");
            Assert.True(installed.Succeeded, installed.CombinedOutput);
            // Building 1.1 into the served folder after the install gives the index a newer
            // version for ListAsync(true) to report.
            DemoWheel.Build(distributions, "1.1");
            var listed = await PackageManager.ListAsync(python, true);
            Assert.Null(listed.OutdatedError);
            Assert.Contains(listed.Packages, p => p is { Name: "pyeditor-demo", Version: "1.0", LatestVersion: "1.1", IsOutdated: true });
        }
        finally { Environment.SetEnvironmentVariable("PIP_INDEX_URL", null); }
    }

    /// <summary>
    /// Plain names, extras with version ranges and wildcard pins are accepted; a requirements-file
    /// option, an index option and the marker text in the last case are refused with
    /// ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("requests", true)]
    [InlineData("requests[socks, security] >= 2.31, <3", true)]
    [InlineData("numpy==2.3.*", true)]
    [InlineData("-r requirements.txt", false)]
    [InlineData("--index-url=http://127.0.0.1/simple requests", false)]
    [InlineData("requests; os.system('x')", false)]
    public void Only_a_package_requirement_is_passed_to_pip(string requirement, bool accepted)
    {
        var refused = Record.Exception(() => PackageManager.ValidateRequirement(requirement));
        Assert.Equal(accepted, refused is null);
        if (!accepted) Assert.IsType<ArgumentException>(refused);
    }
}

/// <summary>A tiny pure-Python wheel, pyeditor-demo, written as pip expects one: module, METADATA, WHEEL and RECORD.</summary>
static class DemoWheel
{
    public static string Build(string folder, string version)
    {
        // The file name follows the wheel pattern of name, version and py3-none-any tags, with the
        // project name's dash written as an underscore.
        var path = Path.Combine(folder, $"pyeditor_demo-{version}-py3-none-any.whl");
        var info = $"pyeditor_demo-{version}.dist-info";
        using var wheel = ZipFile.Open(path, ZipArchiveMode.Create);
        void add(string name, string text)
        {
            // Each entry's writer is disposed at once, which closes that entry before the next
            // CreateEntry, since a zip in Create mode allows one open entry at a time.
            using var writer = new StreamWriter(wheel.CreateEntry(name).Open());
            writer.Write(text);
        }
        add("pyeditor_demo/__init__.py", $"VERSION = \"{version}\"\n");
        // METADATA carries the name, version, summary and Python requirement that the lookup test
        // expects back.
        add($"{info}/METADATA", $"Metadata-Version: 2.1\nName: pyeditor-demo\nVersion: {version}\nSummary: A package Py Editor's tests install\nRequires-Python: >=3.8\n");
        add($"{info}/WHEEL", "Wheel-Version: 1.0\nGenerator: PyEditor.Tests\nRoot-Is-Purelib: true\nTag: py3-none-any\n");
        // RECORD lists each file with empty hash and size fields, RECORD itself included.
        add($"{info}/RECORD", $"pyeditor_demo/__init__.py,,\n{info}/METADATA,,\n{info}/WHEEL,,\n{info}/RECORD,,\n");
        return path;
    }
}
