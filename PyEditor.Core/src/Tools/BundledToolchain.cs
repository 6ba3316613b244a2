namespace PyEditor.Core.Tools;

/// <summary>Resolves the Ruff, Node.js and Pyright assets that ship inside the app.</summary>
public sealed class BundledToolchain(string root)
{
    public string Root { get; } = root;

    /// <summary>Directory holding the bundled Python packages.</summary>
    public string PythonPackages => Path.Combine(Root, "python");

    /// <summary>
    /// Null when the directory is missing, which makes every HasPythonModule call false.
    /// </summary>
    public string? PythonPath => Directory.Exists(PythonPackages) ? PythonPackages : null;

    /// <summary>
    /// Each tool path is null unless the file exists, so callers check for null before launching.
    /// </summary>
    public string? Ruff => Existing(Path.Combine(Root, "bin", OperatingSystem.IsWindows() ? "ruff.exe" : "ruff"));
    public string? Node => Existing(Path.Combine(Root, "node", OperatingSystem.IsWindows() ? "node.exe" : "node"));
    public string? PyrightCli => Existing(Path.Combine(Root, "pyright", "index.js"));
    public string? PyrightServer => Existing(Path.Combine(Root, "pyright", "langserver.index.js"));
    public string? LspRequestScript => Existing(Path.Combine(Root, "lsp-request.js"));
    public string? RopeRefactorScript => Existing(Path.Combine(Root, "rope-refactor.py"));

    /// <summary>Whether a bundled Python module is present as a package directory or a module file.</summary>
    public bool HasPythonModule(string module)
    {
        var path = PythonPath;
        // Matches either a package directory like "rope" or a single module file "rope.py".
        return path != null && (Directory.Exists(Path.Combine(path, module)) || File.Exists(Path.Combine(path, module + ".py")));
    }

    /// <summary>
    /// The language server needs Node, the Pyright server and the request script all present.
    /// </summary>
    public bool LanguageServerAvailable => Node != null && PyrightServer != null && LspRequestScript != null;

    static string? Existing(string path) => File.Exists(path) ? path : null;
}
