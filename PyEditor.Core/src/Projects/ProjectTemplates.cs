using System.Text.RegularExpressions;
using PyEditor.Core.Localization;

namespace PyEditor.Core.Projects;

/// <summary>The files a new project or a new file starts with.</summary>
public static class ProjectTemplates
{
    /// <summary>The Package template declares this in its pyproject.toml; the others declare nothing.</summary>
    const string PackageRequirement = ">=3.9";

    /// <summary>A test file starts as a passing pytest test so the Tests panel has something to run; other files start empty.</summary>
    public static string NewFileContent(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        if (Path.GetExtension(fileName) == ".py" && (stem.StartsWith("test_", StringComparison.Ordinal) || stem.EndsWith("_test", StringComparison.Ordinal)))
            return "def test_example():\n    assert True\n";
        if (Path.GetExtension(fileName) == ".md")
            return $"# {stem}\n";
        return "";
    }

    /// <summary>
    /// The importable name for a project name: "My App 2" becomes "my_app_2". A name that would
    /// start with a digit gets a leading underscore, and one with no usable character becomes "app".
    /// </summary>
    public static string ModuleName(string projectName)
    {
        var name = Regex.Replace(projectName.Trim().ToLowerInvariant(), "[^a-z0-9_]+", "_").Trim('_');
        name = Regex.Replace(name, "_{2,}", "_");
        if (name.Length == 0) return "app";
        return char.IsAsciiDigit(name[0]) ? "_" + name : name;
    }

    /// <summary>The requires-python the template writes, checked against installed interpreters before anything is made.</summary>
    public static string? PythonRequirement(ProjectTemplateKind kind) => kind == ProjectTemplateKind.Package ? PackageRequirement : null;

    /// <summary>
    /// Creates location/name with the template's files and returns its full path. The files are
    /// written into a staging folder that is renamed at the end, so a failure never leaves half a
    /// project under the chosen name.
    /// </summary>
    public static string CreateProject(string location, string name, ProjectTemplateKind kind)
    {
        name = name.Trim();
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(['/', '\\', ':']) >= 0)
            throw new ArgumentException(AppText.T("Enter a project name that is a valid folder name."), nameof(name));
        if (!Directory.Exists(location))
            throw new DirectoryNotFoundException(AppText.F($"The folder {location} does not exist."));
        var root = ProjectPaths.Normalize(Path.Combine(location, name));
        if (Directory.Exists(root) || File.Exists(root))
            throw new IOException(AppText.F($"{name} already exists in {location}."));

        var staging = Path.Combine(location, ".pyeditor-new-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var (relative, content) in Files(name, kind))
            {
                var path = Path.Combine(staging, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, content);
            }
            Directory.Move(staging, root);
            return root;
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    static IEnumerable<(string Path, string Content)> Files(string name, ProjectTemplateKind kind)
    {
        yield return (".gitignore", ".venv/\n__pycache__/\n*.egg-info/\ndist/\nbuild/\n.pytest_cache/\n.mypy_cache/\n.coverage\n");
        switch (kind)
        {
            case ProjectTemplateKind.Empty:
                yield return ("main.py", "");
                break;
            case ProjectTemplateKind.Application:
                yield return ("main.py", $$"""
                    def greeting(name: str) -> str:
                        return f"Hello, {name}!"


                    def main() -> None:
                        print(greeting("{{name}}"))


                    if __name__ == "__main__":
                        main()

                    """);
                yield return ("tests/test_main.py", """
                    from main import greeting


                    def test_greeting():
                        assert greeting("Python") == "Hello, Python!"

                    """);
                yield return ("requirements.txt", "");
                yield return ("README.md", $"# {name}\n");
                break;
            case ProjectTemplateKind.Package:
                var module = ModuleName(name);
                // The distribution name follows the module name, which is always a valid one.
                yield return ("pyproject.toml", $$"""
                    [build-system]
                    requires = ["setuptools>=61"]
                    build-backend = "setuptools.build_meta"

                    [project]
                    name = "{{module.TrimStart('_')}}"
                    version = "0.1.0"
                    requires-python = "{{PackageRequirement}}"
                    readme = "README.md"

                    [project.scripts]
                    {{module.TrimStart('_')}} = "{{module}}.__main__:main"

                    [tool.pytest.ini_options]
                    pythonpath = ["src"]

                    """);
                yield return ($"src/{module}/__init__.py", "__version__ = \"0.1.0\"\n");
                yield return ($"src/{module}/__main__.py", $$"""
                    def main() -> None:
                        print("Hello from {{name}}!")


                    if __name__ == "__main__":
                        main()

                    """);
                yield return ($"tests/test_{module.TrimStart('_')}.py", $$"""
                    import {{module}}


                    def test_version():
                        assert {{module}}.__version__ == "0.1.0"

                    """);
                yield return ("README.md", $"# {name}\n");
                break;
        }
    }
}
