using System.Text.Json;
using System.Text.RegularExpressions;
using PyEditor.Core.Localization;
using PyEditor.Core.Packages;
using PyEditor.Core.Processes;
using PyEditor.Core.Projects;

namespace PyEditor.Core.Python;

/// <summary>
/// What a project installs: its requirement files or the dependencies its pyproject.toml declares, or,
/// for a project that declares none, the packages behind the imports the interpreter cannot find.
/// </summary>
public sealed record DependencyPlan(IReadOnlyList<string> RequirementFiles, IReadOnlyList<string> Packages)
{
    public bool HasDependencies => RequirementFiles.Count > 0 || Packages.Count > 0;
}

/// <summary>Finds a project's imports that have no installed distribution, and installs what the project needs.</summary>
public static class ProjectDependencies
{
    /// <summary>
    /// Import names whose package on PyPI is named differently; every other import is its own package name.
    /// </summary>
    static readonly Dictionary<string, string> Packages = new()
    {
        ["PIL"] = "pillow", ["yaml"] = "PyYAML", ["cv2"] = "opencv-python", ["sklearn"] = "scikit-learn",
        ["bs4"] = "beautifulsoup4", ["dateutil"] = "python-dateutil", ["dotenv"] = "python-dotenv",
        ["serial"] = "pyserial", ["usb"] = "pyusb", ["Crypto"] = "pycryptodome", ["OpenSSL"] = "pyOpenSSL",
        ["jwt"] = "PyJWT", ["docx"] = "python-docx", ["pptx"] = "python-pptx", ["fitz"] = "PyMuPDF",
        ["attr"] = "attrs", ["win32api"] = "pywin32", ["win32con"] = "pywin32", ["win32com"] = "pywin32",
        ["pythoncom"] = "pywin32", ["pywintypes"] = "pywin32", ["skimage"] = "scikit-image",
    };

    /// <summary>
    /// Run by the project's interpreter, so "installed" means installed for it. Imports are read with
    /// ast, never executed. A name counts as the project's own when a .py file or a folder of the
    /// project has it; an import guarded by "except ImportError" is optional and not reported; standard
    /// modules of other platforms (winreg on Linux) are not reported either.
    /// </summary>
    const string Scanner = """
import ast, importlib.util, json, os, sys
root = sys.argv[1]
skip = {".git", ".venv", "venv", "env", "__pycache__", "node_modules", "build", "dist",
        ".tox", ".mypy_cache", ".pytest_cache", ".ruff_cache", "site-packages"}
local, imported = set(), set()
def optional(handlers):
    for handler in handlers:
        if handler.type is None:
            return True
        names = handler.type.elts if isinstance(handler.type, ast.Tuple) else [handler.type]
        if any(getattr(n, "id", "") in ("ImportError", "ModuleNotFoundError", "Exception") for n in names):
            return True
    return False
def visit(node, guarded):
    if isinstance(node, ast.Import) and not guarded:
        imported.update(alias.name.split(".")[0] for alias in node.names)
    elif isinstance(node, ast.ImportFrom) and not guarded and node.level == 0 and node.module:
        imported.add(node.module.split(".")[0])
    elif isinstance(node, ast.Try) and optional(node.handlers):
        for part in node.body:
            visit(part, True)
        for part in node.handlers + node.orelse + node.finalbody:
            visit(part, guarded)
        return
    for child in ast.iter_child_nodes(node):
        visit(child, guarded)
for directory, dirs, files in os.walk(root):
    dirs[:] = [d for d in dirs if d not in skip and not d.endswith(".egg-info")]
    local.update(dirs)
    for name in files:
        if not name.endswith(".py"):
            continue
        local.add(name[:-3])
        try:
            with open(os.path.join(directory, name), "rb") as handle:
                visit(ast.parse(handle.read()), False)
        except (SyntaxError, ValueError, OSError):
            pass
standard = set(getattr(sys, "stdlib_module_names", ())) | set(sys.builtin_module_names)
missing = sorted(n for n in imported - local - standard if importlib.util.find_spec(n) is None)
declared = []
try:
    import tomllib
    with open(os.path.join(root, "pyproject.toml"), "rb") as handle:
        declared = tomllib.load(handle).get("project", {}).get("dependencies", [])
except (ImportError, OSError, ValueError):
    pass
print(json.dumps({"missing": missing, "declared": declared}))
""";

    /// <summary>The pip package for an import name; a dotted name is looked up by its top-level package.</summary>
    public static string PackageForModule(string module)
    {
        var top = module.Split('.')[0];
        return Packages.GetValueOrDefault(top, top);
    }

    /// <summary>A requirement's project name in PEP 503 form, so "Scikit_Learn>=1" and "scikit-learn" compare equal.</summary>
    public static string NormalizedName(string requirement) =>
        Regex.Replace(Regex.Match(requirement, @"^\s*[A-Za-z0-9][A-Za-z0-9._-]*").Value.Trim(), "[-_.]+", "-").ToLowerInvariant();

    /// <summary>
    /// The packages, one per missing import, that the interpreter lacks. An interpreter that cannot
    /// run the scan reports nothing; running the project then shows its own error.
    /// </summary>
    public static async Task<IReadOnlyList<string>> MissingAsync(string root, string python)
    {
        var scan = await ScanAsync(root, python);
        return scan is null ? [] : scan.Value.Missing;
    }

    /// <summary>Throws InvalidOperationException with the interpreter's output when the scan cannot run.</summary>
    public static async Task<DependencyPlan> PlanAsync(string root, string python)
    {
        var scan = await ScanAsync(root, python)
            ?? throw new InvalidOperationException(AppText.F($"Could not read the project's imports with {python}."));
        var files = ProjectDiscovery.Discover(root).RequirementFiles;
        // Declared dependencies win: a project that lists them has chosen its versions.
        if (files.Count > 0 || scan.Declared.Count > 0) return new(files, scan.Declared);
        return new([], scan.Missing);
    }

    public static async Task<ProcessResult> InstallAsync(string python, string root, DependencyPlan plan)
    {
        if (!plan.HasDependencies)
            return new ProcessResult(0, AppText.T("The project declares no dependencies and imports nothing that is missing.") + Environment.NewLine, "", false, false);
        List<string> arguments = ["install"];
        foreach (var file in plan.RequirementFiles) arguments.AddRange(["-r", Path.Combine(root, file)]);
        arguments.AddRange(plan.Packages);
        return await PackageManager.RunPipAsync(python, arguments, root);
    }

    static async Task<(IReadOnlyList<string> Missing, IReadOnlyList<string> Declared)?> ScanAsync(string root, string python)
    {
        var result = await ProcessRunner.RunAsync(new ProcessCommand(python, ["-c", Scanner, root])
        { Environment = PythonLaunch.BaseEnvironment() }, TimeSpan.FromMinutes(2));
        if (!result.Succeeded) return null;
        try
        {
            using var json = JsonDocument.Parse(result.StandardOutput);
            var missing = json.RootElement.GetProperty("missing").EnumerateArray()
                .Select(name => PackageForModule(name.GetString()!)).Distinct().ToList();
            var declared = json.RootElement.GetProperty("declared").EnumerateArray()
                .Select(item => item.GetString()!).ToList();
            return (missing, declared);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }
}
