using System.Text.Json;
using PyEditor.Core.Processes;

namespace PyEditor.Core.Python;

/// <summary>Asks an interpreter about itself by running it, so the answer is what that interpreter really sees.</summary>
public static class EnvironmentProbe
{
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// True when the module can be imported; find_spec locates it without running the module's own code.
    /// An interpreter that does not start counts as not having it.
    /// </summary>
    public static async Task<bool> HasModuleAsync(string python, string module)
    {
        // The module name goes in argv, so no name can change the script.
        var command = new ProcessCommand(python,
            ["-c", "import importlib.util, sys\nsys.exit(0 if importlib.util.find_spec(sys.argv[1]) else 1)", module])
        { Environment = PythonLaunch.BaseEnvironment() };
        var result = await ProcessRunner.RunAsync(command, ProbeTimeout);
        return result.Succeeded;
    }

    /// <summary>Version, implementation and venv-ness of the interpreter; null when it did not start or answer.</summary>
    public static async Task<PythonEnvironmentInfo?> ProbeAsync(string python)
    {
        // A venv's prefix differs from the base installation's prefix; that is how venv itself tells them apart.
        const string Script = "import json, platform, sys\n"
            + "print(json.dumps({'version': platform.python_version(), 'implementation': platform.python_implementation(),"
            + " 'venv': sys.prefix != getattr(sys, 'base_prefix', sys.prefix)}))";
        var result = await ProcessRunner.RunAsync(
            new ProcessCommand(python, ["-c", Script]) { Environment = PythonLaunch.BaseEnvironment() }, ProbeTimeout);
        if (!result.Succeeded) return null;
        try
        {
            using var json = JsonDocument.Parse(result.StandardOutput);
            var root = json.RootElement;
            return new PythonEnvironmentInfo(root.GetProperty("version").GetString()!,
                root.GetProperty("implementation").GetString()!, root.GetProperty("venv").GetBoolean());
        }
        catch (JsonException) { return null; }
    }
}
