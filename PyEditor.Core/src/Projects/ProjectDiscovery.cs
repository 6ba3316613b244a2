using System.Text.RegularExpressions;
using PyEditor.Core.Localization;

namespace PyEditor.Core.Projects;

/// <summary>
/// Reads a project's layout from its files alone, so a folder opened for the first time gets
/// sensible source, test and entry-point guesses without any settings.
/// </summary>
public static class ProjectDiscovery
{
    /// <summary>The folders the syntax check also skips: environments, caches and build output hold no project code.</summary>
    static readonly HashSet<string> Skipped = [".git", ".venv", "venv", "env", "__pycache__", "node_modules", "build", "dist",
        ".tox", ".mypy_cache", ".pytest_cache", ".ruff_cache", "site-packages"];

    /// <summary>File names that start a program when they sit in the project root, most likely first.</summary>
    static readonly string[] EntryNames = ["main.py", "app.py", "__main__.py", "manage.py", "run.py"];

    /// <summary>
    /// The <c>requires-python</c> of the <c>[project]</c> table. Only that one key is read, so a
    /// line-based scan is enough and no TOML parser is needed.
    /// </summary>
    public static string? RequiresPython(string pyprojectToml)
    {
        var inProject = false;
        foreach (var raw in pyprojectToml.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                inProject = line == "[project]";
                continue;
            }
            if (!inProject) continue;
            var match = Regex.Match(line, @"^requires-python\s*=\s*(?<q>[""'])(?<value>.*?)\k<q>");
            if (match.Success) return match.Groups["value"].Value.Trim();
        }
        return null;
    }

    /// <summary>The src folder of a src layout, which must go on PYTHONPATH; null when the code sits in the root.</summary>
    public static string? SourcePath(string root)
    {
        var source = Path.Combine(root, "src");
        return Directory.Exists(source) && Directory.EnumerateFiles(source, "*.py", SearchOption.AllDirectories).Any()
            ? ProjectPaths.Normalize(source) : null;
    }

    public static ProjectStructure Discover(string root)
    {
        var pyproject = Path.Combine(root, "pyproject.toml");
        var pyprojectText = File.Exists(pyproject) ? File.ReadAllText(pyproject) : "";
        var tests = new[] { "tests", "test" }.Select(name => Path.Combine(root, name)).FirstOrDefault(Directory.Exists);
        var pythonFiles = PythonFiles(root).ToList();
        var sourcePath = SourcePath(root);
        // Root scripts come first; in a src layout a package's __main__.py is what "python -m" starts.
        var entryPoints = EntryNames.Where(name => File.Exists(Path.Combine(root, name))).ToList();
        if (sourcePath is not null)
            entryPoints.AddRange(Directory.EnumerateFiles(sourcePath, "__main__.py", SearchOption.AllDirectories)
                .Select(file => ProjectPaths.Relative(file, root)!.Replace('\\', '/')).Order(StringComparer.Ordinal));
        return new ProjectStructure
        {
            SourcePath = sourcePath,
            TestsPath = tests is null ? null : ProjectPaths.Normalize(tests),
            RequiredPythonVersion = RequiresPython(pyprojectText),
            RequirementFiles = Directory.EnumerateFiles(root, "requirements*.txt").Select(Path.GetFileName).OfType<string>()
                .Order(StringComparer.Ordinal).ToList(),
            EntryPoints = entryPoints,
            HasPyproject = File.Exists(pyproject),
            // pytest runs any test_*.py file, so test files alone count as using it.
            UsesPytest = File.Exists(Path.Combine(root, "pytest.ini")) || File.Exists(Path.Combine(root, "conftest.py"))
                || pyprojectText.Contains("[tool.pytest", StringComparison.Ordinal)
                || pythonFiles.Any(file => Path.GetFileName(file).StartsWith("test_", StringComparison.Ordinal)),
            IsGitRepository = Directory.Exists(Path.Combine(root, ".git")) || File.Exists(Path.Combine(root, ".git")),
            PythonFileCount = pythonFiles.Count,
        };
    }

    /// <summary>
    /// A virtual environment folder in the project root other than the configured one, which the
    /// Packages panel offers to reuse; null when there is none.
    /// </summary>
    public static string? ExistingVirtualEnvironment(string root, string? configuredDirectory)
    {
        var configured = string.IsNullOrEmpty(configuredDirectory) ? null : ProjectPaths.Resolve(configuredDirectory, root);
        // A venv is recognised by the pyvenv.cfg that python -m venv always writes.
        return Directory.EnumerateDirectories(root)
            .Where(directory => File.Exists(Path.Combine(directory, "pyvenv.cfg")))
            .Where(directory => configured is null || !ProjectPaths.PathsEqual(directory, configured))
            .Order(StringComparer.Ordinal)
            .Select(ProjectPaths.Normalize)
            .FirstOrDefault();
    }

    /// <summary>Py Editor does not load .env files, so a project that has one is told where its variables belong.</summary>
    public static string? EnvironmentFileNotice(string root) => File.Exists(Path.Combine(root, ".env"))
        ? AppText.T("This project has a .env file. Py Editor does not load it; add its variables to a run configuration.")
        : null;

    static IEnumerable<string> PythonFiles(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*.py"))
            yield return file;
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            var name = Path.GetFileName(child);
            if (Skipped.Contains(name) || name.EndsWith(".egg-info", StringComparison.Ordinal)) continue;
            foreach (var file in PythonFiles(child))
                yield return file;
        }
    }
}
