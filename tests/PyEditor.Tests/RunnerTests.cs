/*
 * Drives Python programs and the interactive console through InteractiveProcess and checks what
 * reaches the output callback. Each test builds a temporary project, starts a session from a
 * PythonSessions command, writes to the session's input and polls the shared Output collector
 * until an expected string appears. Output pieces arrive on other threads, so the collector guards
 * its buffer with a lock. WaitFor polls every 50 ms and fails after 10 seconds, putting all the
 * text seen so far in the assertion message.
 */
using System.Text;
using PyEditor.Core.Processes;
using PyEditor.Core.Python;

namespace PyEditor.Tests;

/// <summary>The Run panel's and the Python console's programs, through InteractiveProcess as the panels start them.</summary>
public sealed class RunnerTests
{
    [Fact]
    public async Task AScriptShowsItsPromptTakesInputAndIsInterrupted()
    {
        using var project = new TempFolder();
        var script = project.Write("ask.py",
            "import os, time\nname = input('Name: ')\nprint('Hello', name, os.environ['GREETING'])\nwhile True:\n    time.sleep(0.1)\n");
        var output = new Output();
        // Entries set on the base environment before Start reach the script; GREETING is read back
        // through os.environ.
        var environment = PythonLaunch.BaseEnvironment(project.Path);
        environment["GREETING"] = "from the configuration";

        await using var session = InteractiveProcess.Start(
            PythonSessions.Program(TestMachine.Python, script, null, [], project.Path, environment), output.Add);

        // The prompt ends no line, so it only shows if output is handed over as it is read.
        await output.WaitFor("Name: ");
        // The trailing newline is what lets input() return; without it the script keeps waiting
        // and the greeting never appears.
        await session.WriteAsync("Ada\n");
        await output.WaitFor("Hello Ada from the configuration");
        // While the program runs the session exposes its process id; after it completes the id
        // reads null, as the last assertion checks.
        Assert.NotNull(session.ProcessId);

        // Interrupt must return true here; the script loops forever in its sleep, so only the
        // interrupt ends it.
        Assert.True(session.Interrupt());
        // Python ends an uncaught KeyboardInterrupt by the interrupt signal itself, so the code is not 1.
        Assert.NotEqual(0, await session.Completion.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("KeyboardInterrupt", output.Text);
        Assert.Null(session.ProcessId);
    }

    [Fact]
    public async Task EndOfInputAndStopEndAProgramThatWaitsForInput()
    {
        using var project = new TempFolder();
        project.Write("pkg/__init__.py", "");
        // Running the package by name runs its __main__.py, and stdin.read() blocks until input is
        // closed, so the two lines are counted only after CloseInput.
        project.Write("pkg/__main__.py", "import sys\nprint(len(sys.stdin.read().splitlines()), 'lines', sys.argv[1:])\n");
        var output = new Output();
        await using (var session = InteractiveProcess.Start(PythonSessions.Program(TestMachine.Python, null, "pkg", ["--x"],
            project.Path, PythonLaunch.BaseEnvironment(project.Path)), output.Add))
        {
            await session.WriteAsync("a\nb\n");
            // Closing input gives the script end of file; without it read() never returns and the
            // 10-second wait fails.
            session.CloseInput();
            Assert.Equal(0, await session.Completion.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Contains("2 lines ['--x']", output.Text);
        }

        // Stop ends a program blocked in input() with a nonzero code, and DisposeAsync is awaited
        // only after that code is read.
        var waiting = InteractiveProcess.Start(PythonSessions.Program(TestMachine.Python, project.Write("wait.py", "input()\n"), null, [],
            project.Path, PythonLaunch.BaseEnvironment(project.Path)), output.Add);
        waiting.Stop();
        Assert.NotEqual(0, await waiting.Completion.WaitAsync(TimeSpan.FromSeconds(10)));
        await waiting.DisposeAsync();

        // A program path that does not exist completes with -1 and writes a Could not start
        // message to the same callback, instead of throwing from Start.
        var missing = InteractiveProcess.Start(new ProcessCommand(Path.Combine(project.Path, "no-python"), []), output.Add);
        Assert.Equal(-1, await missing.Completion);
        Assert.Contains("Could not start", output.Text);
    }

    [Fact]
    public async Task TheConsoleRunsAMultiLineBlockAndTypedLinesInOneSession()
    {
        using var project = new TempFolder();
        project.Write("helpers.py", "BASE = 40\n");
        var output = new Output();
        await using var console = InteractiveProcess.Start(
            PythonSessions.Console(TestMachine.Python, project.Path, PythonLaunch.BaseEnvironment(project.Path)), output.Add);
        // Waiting for the first prompt makes sure the interpreter is reading before the block is
        // sent.
        await output.WaitFor(">>> ");

        // A blank line inside the function would end it early if the block were typed line by line.
        await console.WriteAsync(PythonSessions.Block("from helpers import BASE\ndef add(x):\n    y = x + BASE\n\n    return y\n\nadd(2)\nadd(3)"));
        // The results are 42 and 43 because BASE is 40, imported from helpers.py in the project
        // folder.
        await output.WaitFor("42\n43\n");
        // Typed directly, the for loop needs the final blank line to end it; add(0) and add(1)
        // print typed 40 and typed 41.
        await console.WriteAsync("for i in range(2):\n    print('typed', add(i))\n\n");
        await output.WaitFor("typed 41");
        // An exception in a block is printed and the session goes on, as the later steps rely on.
        await console.WriteAsync(PythonSessions.Block("1/0"));
        await output.WaitFor("ZeroDivisionError");

        // The session survives an interrupt and keeps its names.
        await console.WriteAsync(PythonSessions.Block("import time\ntime.sleep(30)"));
        // The pause gives the sleep time to start before the interrupt arrives.
        await Task.Delay(300);
        Assert.True(console.Interrupt());
        await output.WaitFor("KeyboardInterrupt");
        await console.WriteAsync("print('still', add(0))\n");
        await output.WaitFor("still 40");
        // add is still defined after the interrupt, and HasExited stays false.
        Assert.False(console.HasExited);
    }

    /// <summary>Collects the pieces of output the session hands over from its pool threads.</summary>
    private sealed class Output
    {
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Text and Add lock the same builder because Add runs on pool threads while the test reads
        /// Text.
        /// </summary>
        public string Text { get { lock (_text) return _text.ToString(); } }
        public void Add(string piece) { lock (_text) _text.Append(piece); }

        public async Task WaitFor(string expected)
        {
            // Each pass adds 50 ms; after 10 seconds without the expected text the assertion fails
            // and shows the whole output.
            for (var waited = 0; !Text.Contains(expected); waited += 50)
            {
                Assert.True(waited < 10_000, $"Output never showed \"{expected}\":\n{Text}");
                await Task.Delay(50);
            }
        }
    }
}
