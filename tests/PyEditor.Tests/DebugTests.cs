/*
 * Runs real debug sessions on the test machine's Python through a debug adapter started as a
 * module, driving DebugSession through breakpoints, stepping, evaluation and shutdown. LaunchAsync
 * attaches a Stopped handler that pushes each DebugStop into a channel, and NextStopAsync reads
 * the stops in order with a 30-second limit, so each test awaits the stops as a sequence.
 * LocalsAsync goes from the top frame to its first non-expensive scope and then to that scope's
 * variables as name-to-value strings. Sessions are disposed with await using even when an
 * assertion fails.
 */
using System.Threading.Channels;
using PyEditor.Core.Debugging;
using PyEditor.Core.Processes;
using PyEditor.Core.Python;

namespace PyEditor.Tests;

public sealed class DebugTests
{
    /// <summary>The adapter command DebugPanel builds when the interpreter has debugpy.</summary>
    static ProcessCommand Adapter(string module = "debugpy.adapter") =>
        new(TestMachine.Python, ["-m", module]) { Environment = PythonLaunch.BaseEnvironment(null, null) };

    static async Task<(DebugSession Session, ChannelReader<DebugStop> Stops)> LaunchAsync(
        string root, string script, params BreakpointSpec[] breakpoints)
    {
        // Breakpoints are keyed by the script path, which is also the File that each stop frame
        // reports.
        var session = await DebugSession.LaunchAsync(Adapter(), TestMachine.Python, script, [], root,
            PythonLaunch.BaseEnvironment(root, null), new() { [script] = breakpoints }, false);
        // The channel is unbounded, so TryWrite succeeds and stops that arrive before a test reads
        // them are kept.
        var stops = Channel.CreateUnbounded<DebugStop>();
        session.Stopped += stop => stops.Writer.TryWrite(stop);
        return (session, stops.Reader);
    }

    /// <summary>
    /// AsTask lets WaitAsync apply the limit, so a stop that never comes fails the test with a
    /// timeout instead of hanging it.
    /// </summary>
    static async Task<DebugStop> NextStopAsync(ChannelReader<DebugStop> stops) =>
        await stops.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));

    static async Task<Dictionary<string, string>> LocalsAsync(DebugSession session, DebugStop stop)
    {
        // Frame 0 is the innermost frame, and the first scope not flagged Expensive is taken as
        // its locals.
        var locals = (await session.ScopesAsync(stop.Frames[0].Id)).First(s => !s.Expensive);
        return (await session.VariablesAsync(locals.VariablesReference)).ToDictionary(v => v.Name, v => v.Value);
    }

    [Fact]
    public async Task DebugsAScriptToABreakpointStepsAndRunsToTheEnd()
    {
        using var folder = new TempFolder();
        var script = folder.Write("app.py",
            "def double(n):\n    return n * 2\n\ntotal = 0\nfor i in range(3):\n    total += double(i)\nprint('total', total)\n");
        var (session, stops) = await LaunchAsync(folder.Path, script, new BreakpointSpec(6));
        await using var _ = session;
        var output = new System.Text.StringBuilder();
        var exited = new TaskCompletionSource<int>();
        session.Output += (text, _) => { lock (output) output.Append(text); };
        session.Exited += code => exited.TrySetResult(code);

        // The first stop is the line-6 breakpoint on the first pass through the loop.
        var stop = await NextStopAsync(stops);
        Assert.Equal(("breakpoint", 6, script), (stop.Reason, stop.Frames[0].Line, stop.Frames[0].File));
        Assert.Equal(DebugState.Paused, session.State);
        Assert.Equal("0", (await LocalsAsync(session, stop))["i"]);

        // Stepping into double(0) lands on its return line, 2, where n evaluates to "0".
        await session.StepIntoAsync();
        stop = await NextStopAsync(stops);
        Assert.Equal(("double", 2), (stop.Frames[0].Name, stop.Frames[0].Line));
        Assert.Equal("0", await session.EvaluateAsync("n", stop.Frames[0].Id));

        await session.SetBreakpointsAsync(script, []);
        await session.ContinueAsync();
        // The exit code and the Finished state arrive separately, so the state is polled up to 50
        // times, 100 ms apart.
        Assert.Equal(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        for (var i = 0; i < 50 && session.State != DebugState.Finished; i++) await Task.Delay(100);
        Assert.Equal(DebugState.Finished, session.State);
        // 0*2 + 1*2 + 2*2 = 6, read from the Output events, which are gathered under the lock.
        lock (output) Assert.Contains("total 6", output.ToString());
    }

    [Fact]
    public async Task ConditionsHoldDisabledBreakpointsAreSkippedAndRunToCursorStopsOnce()
    {
        using var folder = new TempFolder();
        var script = folder.Write("loop.py", "x = 0\nfor i in range(5):\n    x = i\n    y = i\nprint(x)\n");
        var (session, stops) = await LaunchAsync(folder.Path, script,
            new BreakpointSpec(3, Condition: "i == 3"), new BreakpointSpec(4, Enabled: false));
        await using var _ = session;

        var stop = await NextStopAsync(stops);
        Assert.Equal((3, "3"), (stop.Frames[0].Line, (await LocalsAsync(session, stop))["i"]));
        Assert.Equal("verified", session.BreakpointResponses[$"{script}:3"]);
        // A disabled breakpoint has no entry in BreakpointResponses at all.
        Assert.False(session.BreakpointResponses.ContainsKey($"{script}:4"));
        // An error in an evaluation in the paused frame comes back as a DapException that carries
        // Python's error text.
        var error = await Assert.ThrowsAsync<DapException>(() => session.EvaluateAsync("missing_name", stop.Frames[0].Id));
        Assert.Contains("NameError", error.Message);

        // The one-off breakpoint stops once; the file's own breakpoints are back afterwards.
        await session.RunToCursorAsync(script, 5);
        stop = await NextStopAsync(stops);
        Assert.Equal((5, "4"), (stop.Frames[0].Line, (await LocalsAsync(session, stop))["x"]));
        Assert.False(session.BreakpointResponses.ContainsKey($"{script}:5"));
    }

    [Fact]
    public async Task AnUncaughtExceptionPausesAndStoppingEndsTheSession()
    {
        using var folder = new TempFolder();
        var script = folder.Write("fail.py", "value = 1\nresult = value / 0\n");
        var (session, stops) = await LaunchAsync(folder.Path, script);

        var stop = await NextStopAsync(stops);
        Assert.Equal(("exception", 2), (stop.Reason, stop.Frames[0].Line));
        Assert.Contains("division by zero", stop.Description);

        // Disposing a paused session must leave it Finished by the time DisposeAsync returns.
        await session.DisposeAsync();
        Assert.Equal(DebugState.Finished, session.State);
    }

    [Fact]
    public async Task AnAdapterThatCannotStartFailsTheLaunchWithItsError()
    {
        using var folder = new TempFolder();
        var script = folder.Write("app.py", "print(1)\n");
        // An adapter module that does not exist makes the launch throw a DapException carrying
        // Python's import error text.
        var error = await Assert.ThrowsAsync<DapException>(() => DebugSession.LaunchAsync(Adapter("no_such_adapter"),
            TestMachine.Python, script, [], folder.Path, [], [], false));
        Assert.Contains("No module named no_such_adapter", error.Message);
    }
}
