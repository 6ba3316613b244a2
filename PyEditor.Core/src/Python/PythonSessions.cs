using System.Text.Json;
using PyEditor.Core.Processes;

namespace PyEditor.Core.Python;

/// <summary>
/// The command lines of the two programs the user talks to through a <see cref="InteractiveProcess"/>:
/// a script or module run from the Run panel, and the Python console.
/// </summary>
public static class PythonSessions
{
    /// <summary>
    /// Runs a script, or <c>-m module</c> when no script is given, unbuffered (<c>-u</c>) so each
    /// print shows while the program is still running.
    /// </summary>
    public static ProcessCommand Program(string python, string? script, string? module, IReadOnlyList<string> arguments,
        string workingDirectory, Dictionary<string, string?> environment) =>
        new(python, [.. (script is not null ? new[] { "-u", script } : ["-u", "-m", module!]), .. arguments])
        {
            WorkingDirectory = workingDirectory,
            Environment = environment,
        };

    /// <summary>
    /// The console: Python's own interactive loop (prompts, continuation lines, KeyboardInterrupt)
    /// reading typed lines from stdin. A line that starts with the record separator carries a
    /// whole block from <see cref="Block"/>: it runs at once with each top-level expression's value
    /// shown, as if typed, but blank lines inside a function no longer end it early.
    /// </summary>
    public static ProcessCommand Console(string python, string workingDirectory, Dictionary<string, string?> environment) =>
        new(python, ["-u", "-q", "-c", ConsoleScript])
        {
            WorkingDirectory = workingDirectory,
            Environment = environment,
        };

    /// <summary>The stdin text that runs <paramref name="code"/> in the console as one block.</summary>
    public static string Block(string code) => "\x1e" + JsonSerializer.Serialize(code) + "\n";

    private const string ConsoleScript = """
        import ast, code, json, sys
        class Console(code.InteractiveConsole):
            def raw_input(self, prompt=""):
                while True:
                    line = input(prompt)
                    if not line.startswith("\x1e"):
                        return line
                    self.run_block(json.loads(line[1:]))
            def run_block(self, source):
                try:
                    tree = compile(source, "<console>", "exec", ast.PyCF_ONLY_AST)
                except (OverflowError, SyntaxError, ValueError):
                    self.showsyntaxerror("<console>")
                    return
                try:
                    exec(compile(ast.Interactive(tree.body), "<console>", "single"), self.locals)
                except SystemExit:
                    raise
                except BaseException:
                    self.showtraceback()
        sys.argv = [""]
        Console({"__name__": "__console__", "__doc__": None}).interact(banner=f"Python {sys.version} on {sys.platform}", exitmsg="")
        """;
}
