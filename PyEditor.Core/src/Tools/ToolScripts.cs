/*
 * Holds a Python script that compiles each .py file under the root given as its first argument,
 * without running it, and prints one JSON line per error to standard output.
 */
namespace PyEditor.Core.Tools;

public static class ToolScripts
{
    /// <summary>
    /// Assigning dirs[:] prunes skipped and .egg-info folders in place so os.walk never descends
    /// into them; a missing line or offset becomes 1, and the stderr count includes failing files.
    /// </summary>
    public const string SyntaxCheck = """
import json, os, sys
root = sys.argv[1]
skip = {".git", ".venv", "venv", "env", "__pycache__", "node_modules", "build", "dist", ".tox", ".mypy_cache", ".pytest_cache", ".ruff_cache", "site-packages"}
count = 0
for directory, dirs, files in os.walk(root):
    dirs[:] = [d for d in dirs if d not in skip and not d.endswith(".egg-info")]
    for name in files:
        if not name.endswith(".py"):
            continue
        path = os.path.join(directory, name)
        count += 1
        try:
            with open(path, "rb") as handle:
                source = handle.read()
            compile(source, path, "exec", dont_inherit=True)
        except SyntaxError as error:
            print(json.dumps({"file": path, "line": error.lineno or 1, "column": error.offset or 1, "message": f"{type(error).__name__}: {error.msg}"}))
        except (OSError, ValueError) as error:
            print(json.dumps({"file": path, "line": 1, "column": 1, "message": str(error)}))
print(f"Checked {count} files", file=sys.stderr)
""";
}
