namespace PyEditor.Tests;

/// <summary>A temporary folder that a test makes its small project in, deleted when the test ends.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("pyeditor-test-").FullName;

    /// <summary>Writes a file below the folder, creating its parent folders, and returns its full path.</summary>
    public string Write(string relative, string content)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Where the programs the tests run live on this machine (Debian's packages).</summary>
public static class TestMachine
{
    /// <summary>Debian's Python, which has the apt-installed pytest, coverage, mypy, black, isort, build, debugpy and rope.</summary>
    public const string Python = "/usr/bin/python3";

    /// <summary>The repository root, found from the test assembly's folder.</summary>
    public static string RepositoryRoot { get; } = FindRoot();

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(System.IO.Path.Combine(dir.FullName, "package.json")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}

/// <summary>
/// A stand-in server from stubs/ started for one test on a free loopback port and stopped when the test ends.
/// Every Python stand-in takes <c>--port</c> (0 picks a free one) and prints its base address as its first line.
/// </summary>
public sealed class StubServer : IDisposable
{
    readonly System.Diagnostics.Process _process;

    /// <summary>The stand-in's base address, ending in a slash.</summary>
    public Uri Address { get; }

    public StubServer(string script, params string[] arguments)
    {
        var start = new System.Diagnostics.ProcessStartInfo(TestMachine.Python) { RedirectStandardOutput = true };
        start.ArgumentList.Add(System.IO.Path.Combine(TestMachine.RepositoryRoot, "stubs", script));
        foreach (var argument in (string[])["--port", "0", .. arguments]) start.ArgumentList.Add(argument);
        _process = System.Diagnostics.Process.Start(start)!;
        // The first line comes only once the socket listens, so the test can connect straight away.
        Address = new Uri(_process.StandardOutput.ReadLine() ?? throw new InvalidOperationException($"{script} did not start."));
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

/// <summary>Points AppServices at a temporary data root before any test touches it, so no test run reads or writes the user's own settings, recent projects or history.</summary>
static class TestDataRoot
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("PYEDITOR_DATA_ROOT", Directory.CreateTempSubdirectory("pyeditor-data-").FullName);
}

/// <summary>
/// The bundled toolchain as the app ships it, assembled from this machine's node and npm's pyright
/// (`npm ci` in the repository root) by linking them into a toolchain folder.
/// </summary>
public static class TestToolchain
{
    static readonly object Gate = new();

    /// <summary>Links node/node and pyright/ into <paramref name="root"/>, keeping whatever else the folder holds.</summary>
    public static PyEditor.Core.Tools.BundledToolchain Assemble(string root)
    {
        var node = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator)
            .Select(directory => System.IO.Path.Combine(directory, OperatingSystem.IsWindows() ? "node.exe" : "node"))
            .First(File.Exists);
        lock (Gate)
        {
            var nodeLink = System.IO.Path.Combine(root, "node", System.IO.Path.GetFileName(node));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(nodeLink)!);
            if (!File.Exists(nodeLink)) File.CreateSymbolicLink(nodeLink, node);
            var pyright = System.IO.Path.Combine(root, "pyright");
            if (!Directory.Exists(pyright)) Directory.CreateSymbolicLink(pyright, System.IO.Path.Combine(TestMachine.RepositoryRoot, "node_modules", "pyright"));
        }
        return new PyEditor.Core.Tools.BundledToolchain(root);
    }

    /// <summary>The folder AppServices.Toolchain reads, beside the test assembly, where the build already put lsp-request.js and rope-refactor.py.</summary>
    public static PyEditor.Core.Tools.BundledToolchain AssembleAppToolchain() => Assemble(PyEditor.Desktop.AppServices.Toolchain.Root);
}
