using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using PyEditor.Core.Localization;
using PyEditor.Core.Processes;
using PyEditor.Core.Projects;

namespace PyEditor.Core.Debugging;

/// <summary>
/// A Debug Adapter Protocol client for debugpy's adapter (<c>python -m debugpy.adapter</c>),
/// spoken over the adapter's stdin and stdout with Content-Length framing. The adapter starts
/// the program itself through debugpy's launcher, so the session only drives it: breakpoints,
/// stepping, the stack, variables and evaluation.
/// </summary>
public sealed class DebugSession : IAsyncDisposable
{
    /// <summary>How long the adapter may take to answer the handshake and the launch.</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly System.Diagnostics.Process _adapter;
    private readonly Stream _input;
    private readonly Stream _output;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    // Events are handled one at a time, in order, away from the reader, so a stopped event can
    // ask for the stack while the reader goes on delivering the answer.
    private readonly Channel<JsonElement> _events = Channel.CreateUnbounded<JsonElement>();
    private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly StringBuilder _adapterErrors = new();
    private readonly Dictionary<string, IReadOnlyList<BreakpointSpec>> _breakpoints = new(ProjectPaths.PathComparer);
    private readonly ConcurrentDictionary<string, string> _breakpointResponses = new();
    private readonly object _gate = new();
    private int _sequence;
    private int _threadId;
    private DebugStop? _lastStop;
    private Task _errorsRead = Task.CompletedTask;
    // Set once the adapter's output has ended; a request made after that fails with it.
    private volatile DapException? _gone;
    private string? _runToCursorPath;
    private bool _disposed;
    private Action<DebugStop>? _stopped;
    private Action<string, string>? _outputHandlers;
    private List<(string Text, string Category)>? _earlyOutput = [];

    private DebugSession(System.Diagnostics.Process adapter)
    {
        _adapter = adapter;
        _input = adapter.StandardInput.BaseStream;
        _output = adapter.StandardOutput.BaseStream;
    }

    public DebugState State { get; private set; } = DebugState.Launching;

    /// <summary>What the adapter said of each breakpoint, keyed "path:line": "verified" or its message.</summary>
    public IReadOnlyDictionary<string, string> BreakpointResponses => _breakpointResponses;

    /// <summary>
    /// The program's output (category stdout or stderr) and the adapter's console messages.
    /// Output that arrives before the first handler is attached (the program may print before
    /// LaunchAsync's caller has subscribed) is kept and given to that handler.
    /// </summary>
    public event Action<string, string>? Output
    {
        add
        {
            List<(string Text, string Category)>? early;
            lock (_gate)
            {
                _outputHandlers += value;
                early = _earlyOutput;
                _earlyOutput = null;
            }
            foreach (var (text, category) in early ?? [])
                value?.Invoke(text, category);
        }
        remove { lock (_gate) _outputHandlers -= value; }
    }

    /// <summary>
    /// Raised when a thread pauses, with its stack. A handler attached while the program is
    /// already paused (a breakpoint hit before LaunchAsync returned) is given that stop at once.
    /// </summary>
    public event Action<DebugStop>? Stopped
    {
        add
        {
            DebugStop? current;
            lock (_gate)
            {
                _stopped += value;
                current = State == DebugState.Paused ? _lastStop : null;
            }
            if (current is not null) value?.Invoke(current);
        }
        remove { lock (_gate) _stopped -= value; }
    }

    public event Action<DebugState>? StateChanged;

    /// <summary>The debugged program's exit code.</summary>
    public event Action<int>? Exited;

    /// <summary>
    /// Starts the adapter and launches the program (or, when <paramref name="module"/> is set, the
    /// module with <c>-m</c>) with the given breakpoints in place. Returns once the adapter has
    /// accepted the launch; a failed start stops the adapter and throws DapException,
    /// TimeoutException, or the process start's own exception.
    /// </summary>
    public static async Task<DebugSession> LaunchAsync(
        ProcessCommand adapter, string python, string? program, List<string> args, string cwd,
        Dictionary<string, string?> env, Dictionary<string, IReadOnlyList<BreakpointSpec>> breakpoints,
        bool stopOnEntry, CancellationToken cancellationToken = default, string? module = null)
    {
        var process = new System.Diagnostics.Process { StartInfo = adapter.ToStartInfo() };
        process.Start();
        var session = new DebugSession(process);
        session.Start();
        try
        {
            await session.RequestAsync("initialize", new
            {
                clientID = "pyeditor",
                clientName = "Py Editor",
                adapterID = "debugpy",
                pathFormat = "path",
                linesStartAt1 = true,
                columnsStartAt1 = true,
                supportsVariableType = true,
            }).WaitAsync(StartTimeout, cancellationToken);

            // debugpy answers launch only after configurationDone, and sends "initialized" once it
            // is ready for breakpoints, so the launch is sent without waiting for its answer.
            var useModule = !string.IsNullOrWhiteSpace(module);
            var launch = session.RequestAsync("launch", new
            {
                name = "Py Editor",
                type = "python",
                request = "launch",
                program = useModule ? null : program,
                module = useModule ? module : null,
                args,
                cwd,
                // A null value means "remove" to ProcessCommand; the launch's env can only set
                // variables, and the adapter's own environment already went through that removal.
                env = env.Where(e => e.Value is not null).ToDictionary(e => e.Key, e => e.Value),
                python,
                // The internal console sends the program's output back as output events.
                console = "internalConsole",
                stopOnEntry,
                justMyCode = true,
            });
            await Task.WhenAny(session._initialized.Task, launch).WaitAsync(StartTimeout, cancellationToken);
            // A refused launch (no such program, bad interpreter) ends here with its message.
            if (launch.IsFaulted) await launch;

            foreach (var (path, specs) in breakpoints)
                await session.SetBreakpointsAsync(path, specs);
            // Uncaught exceptions pause the program, so the panel can show where it failed.
            await session.RequestAsync("setExceptionBreakpoints", new { filters = new[] { "uncaught" } });
            await session.RequestAsync("configurationDone", new { });
            await launch.WaitAsync(StartTimeout, cancellationToken);
            session.SetState(DebugState.Running, onlyFrom: DebugState.Launching);
            return session;
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
    }

    public Task ContinueAsync() => ResumeAsync("continue");

    public Task StepOverAsync() => ResumeAsync("next");

    public Task StepIntoAsync() => ResumeAsync("stepIn");

    public Task StepOutAsync() => ResumeAsync("stepOut");

    /// <summary>
    /// DAP has no "run to line", so a one-off breakpoint is added at the line and the program
    /// continues; the file's own breakpoints are put back at the next stop, wherever it is.
    /// </summary>
    public async Task RunToCursorAsync(string path, int line)
    {
        if (State != DebugState.Paused) return;
        var specs = BreakpointsOf(path);
        _runToCursorPath = path;
        await SendBreakpointsAsync(path, [.. specs.Where(s => s.Line != line), new BreakpointSpec(line)]);
        await ContinueAsync();
    }

    /// <summary>The value of an expression in a frame (the innermost one when null), as the REPL shows it.</summary>
    public async Task<string> EvaluateAsync(string expression, int? frameId)
    {
        var body = await RequestAsync("evaluate", new { expression, frameId, context = "repl" });
        return body.GetProperty("result").GetString() ?? "";
    }

    public async Task<IEnumerable<DebugScope>> ScopesAsync(int frameId)
    {
        var body = await RequestAsync("scopes", new { frameId });
        return body.GetProperty("scopes").EnumerateArray().Select(s => new DebugScope(
            s.GetProperty("name").GetString() ?? "",
            s.GetProperty("variablesReference").GetInt32(),
            s.TryGetProperty("expensive", out var expensive) && expensive.GetBoolean())).ToList();
    }

    public async Task<IEnumerable<DebugVariable>> VariablesAsync(int reference)
    {
        var body = await RequestAsync("variables", new { variablesReference = reference });
        return body.GetProperty("variables").EnumerateArray().Select(v => new DebugVariable(
            v.GetProperty("name").GetString() ?? "",
            v.GetProperty("value").GetString() ?? "",
            v.TryGetProperty("type", out var type) ? type.GetString() ?? "" : "",
            v.TryGetProperty("variablesReference", out var children) ? children.GetInt32() : 0)).ToList();
    }

    /// <summary>
    /// Replaces the breakpoints of one file. Disabled ones are left out, since DAP has no
    /// disabled state; conditions go with their line.
    /// </summary>
    public Task SetBreakpointsAsync(string path, IReadOnlyList<BreakpointSpec> specs)
    {
        lock (_gate) _breakpoints[path] = specs;
        return SendBreakpointsAsync(path, specs);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            // The adapter ends the program on disconnect; the kill below covers an adapter that
            // does not answer.
            if (!_adapter.HasExited)
                await RequestAsync("disconnect", new { terminateDebuggee = true }).WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex) when (ex is DapException or TimeoutException or IOException or ObjectDisposedException) { }
        ProcessRunner.KillTree(_adapter);
        SetState(DebugState.Finished);
        _events.Writer.TryComplete();
        _adapter.Dispose();
    }

    private void Start()
    {
        _errorsRead = Task.Run(async () =>
        {
            // The adapter's stderr is drained so it never blocks, and kept for the error message
            // of an adapter that dies (debugpy missing from that interpreter, for instance).
            var text = await _adapter.StandardError.ReadToEndAsync();
            lock (_adapterErrors) _adapterErrors.Append(text);
        });
        _ = Task.Run(ReadLoopAsync);
        _ = Task.Run(EventLoopAsync);
    }

    private IReadOnlyList<BreakpointSpec> BreakpointsOf(string path)
    {
        lock (_gate) return _breakpoints.TryGetValue(path, out var specs) ? specs : [];
    }

    private async Task SendBreakpointsAsync(string path, IReadOnlyList<BreakpointSpec> specs)
    {
        var enabled = specs.Where(s => s.Enabled).ToList();
        var body = await RequestAsync("setBreakpoints", new
        {
            source = new { path },
            breakpoints = enabled.Select(s => new { line = s.Line, condition = s.Condition }).ToArray(),
        });
        foreach (var key in _breakpointResponses.Keys.Where(k => k.StartsWith(path + ":", StringComparison.Ordinal)))
            _breakpointResponses.TryRemove(key, out _);
        // The answers come in the order of the request, one for each breakpoint sent.
        var answers = body.GetProperty("breakpoints").EnumerateArray().ToList();
        for (var i = 0; i < answers.Count && i < enabled.Count; i++)
        {
            var verified = answers[i].TryGetProperty("verified", out var v) && v.GetBoolean();
            var message = answers[i].TryGetProperty("message", out var m) ? m.GetString() : null;
            _breakpointResponses[$"{path}:{enabled[i].Line}"] = verified ? "verified" : message ?? "unverified";
        }
    }

    private async Task ResumeAsync(string command)
    {
        if (State != DebugState.Paused) return;
        // Running is set before the request, so a stop that follows quickly is not overwritten.
        SetState(DebugState.Running);
        await RequestAsync(command, new { threadId = _threadId });
    }

    private void SetState(DebugState state, DebugState? onlyFrom = null)
    {
        lock (_gate)
        {
            // Finished is final: late events of an ended session change nothing.
            if (State == state || State == DebugState.Finished || (onlyFrom is { } from && State != from)) return;
            State = state;
        }
        StateChanged?.Invoke(state);
    }

    private async Task<JsonElement> RequestAsync(string command, object arguments)
    {
        ObjectDisposedException.ThrowIf(_disposed && command != "disconnect", this);
        var sequence = Interlocked.Increment(ref _sequence);
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[sequence] = answer;
        if (_gone is { } gone) answer.TrySetException(gone);
        else
        {
            try
            {
                await SendAsync(new { seq = sequence, type = "request", command, arguments });
            }
            // A write to an adapter that has exited fails; the reader then fails the answer with
            // the adapter's own error, which says more than the broken pipe.
            catch (IOException) { }
        }
        var response = await answer.Task;
        if (!response.GetProperty("success").GetBoolean())
        {
            var message = response.TryGetProperty("message", out var m) ? m.GetString() : null;
            // debugpy puts the readable text (a Python traceback for evaluate) in the error body.
            if (response.TryGetProperty("body", out var b) && b.TryGetProperty("error", out var error)
                && error.TryGetProperty("format", out var format))
                message = format.GetString();
            throw new DapException(string.IsNullOrWhiteSpace(message) ? AppText.F($"The debugger refused {command}.") : message);
        }
        return response.TryGetProperty("body", out var body) ? body : default;
    }

    private async Task SendAsync(object message)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        var header = Encoding.ASCII.GetBytes($"Content-Length: {json.Length}\r\n\r\n");
        await _writeLock.WaitAsync();
        try
        {
            await _input.WriteAsync(header);
            await _input.WriteAsync(json);
            await _input.FlushAsync();
        }
        finally { _writeLock.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await ReadMessageAsync() is { } message)
            {
                var type = message.GetProperty("type").GetString();
                if (type == "response" && _pending.TryRemove(message.GetProperty("request_seq").GetInt32(), out var answer))
                    answer.TrySetResult(message);
                else if (type == "event")
                    _events.Writer.TryWrite(message);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or JsonException or FormatException) { }
        // The adapter's last words on stderr go into the error, when they come soon enough.
        await Task.WhenAny(_errorsRead, Task.Delay(TimeSpan.FromSeconds(1)));
        // Once the adapter's output ends, nothing is pending any more and the session is over.
        var gone = _gone = AdapterGone();
        foreach (var sequence in _pending.Keys)
            if (_pending.TryRemove(sequence, out var answer))
                answer.TrySetException(gone);
        _initialized.TrySetException(gone);
        _events.Writer.TryComplete();
    }

    private DapException AdapterGone()
    {
        string errors;
        lock (_adapterErrors) errors = _adapterErrors.ToString().Trim();
        return new DapException(AppText.T("The debug adapter has exited.") + (errors.Length > 0 ? "\n" + errors : ""));
    }

    /// <summary>Reads one Content-Length framed message; null at the end of the stream.</summary>
    private async Task<JsonElement?> ReadMessageAsync()
    {
        var length = -1;
        while (true)
        {
            var line = await ReadHeaderLineAsync();
            if (line is null) return null;
            if (line.Length == 0 && length >= 0) break;
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(line["Content-Length:".Length..].Trim());
        }
        var body = new byte[length];
        await _output.ReadExactlyAsync(body);
        using var document = JsonDocument.Parse(body);
        return document.RootElement.Clone();
    }

    private async Task<string?> ReadHeaderLineAsync()
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            if (await _output.ReadAsync(one) == 0) return null;
            if (one[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)one[0]);
        }
    }

    private async Task EventLoopAsync()
    {
        await foreach (var message in _events.Reader.ReadAllAsync())
        {
            var body = message.TryGetProperty("body", out var b) ? b : default;
            try
            {
                switch (message.GetProperty("event").GetString())
                {
                    case "initialized":
                        _initialized.TrySetResult();
                        break;
                    case "output":
                        var category = body.TryGetProperty("category", out var c) ? c.GetString() ?? "console" : "console";
                        // Telemetry is the adapter's, not the program's.
                        if (category != "telemetry")
                            RaiseOutput(body.GetProperty("output").GetString() ?? "", category);
                        break;
                    case "stopped":
                        await OnStoppedAsync(body);
                        break;
                    case "continued":
                        SetState(DebugState.Running);
                        break;
                    case "exited":
                        Exited?.Invoke(body.GetProperty("exitCode").GetInt32());
                        break;
                    case "terminated":
                        SetState(DebugState.Finished);
                        break;
                }
            }
            // A request made while handling an event fails when the session ends meanwhile; an
            // event without the expected fields is skipped.
            catch (Exception ex) when (ex is DapException or IOException or ObjectDisposedException
                or InvalidOperationException or KeyNotFoundException) { }
        }
        SetState(DebugState.Finished);
    }

    private async Task OnStoppedAsync(JsonElement body)
    {
        _threadId = body.TryGetProperty("threadId", out var thread) ? thread.GetInt32() : _threadId;
        if (_runToCursorPath is { } path)
        {
            _runToCursorPath = null;
            await SendBreakpointsAsync(path, BreakpointsOf(path));
        }
        var trace = await RequestAsync("stackTrace", new { threadId = _threadId });
        var frames = trace.GetProperty("stackFrames").EnumerateArray().Select(f => new StackFrame(
            f.GetProperty("id").GetInt32(),
            f.GetProperty("name").GetString() ?? "",
            f.TryGetProperty("source", out var source) && source.TryGetProperty("path", out var file) ? file.GetString() : null,
            f.GetProperty("line").GetInt32())).ToList();
        var reason = body.GetProperty("reason").GetString() ?? "";
        var description = body.TryGetProperty("description", out var d) ? d.GetString()
            : body.TryGetProperty("text", out var t) ? t.GetString() : null;
        var stop = new DebugStop(_threadId, reason, description ?? reason, frames);
        Action<DebugStop>? handlers;
        bool paused;
        // The stop and the Paused state are set together, so a handler attached meanwhile is
        // either in this call's list or given the stop by the add accessor, never neither.
        lock (_gate)
        {
            _lastStop = stop;
            handlers = _stopped;
            paused = State is DebugState.Launching or DebugState.Running;
            if (paused) State = DebugState.Paused;
        }
        if (paused) StateChanged?.Invoke(DebugState.Paused);
        handlers?.Invoke(stop);
    }

    private void RaiseOutput(string text, string category)
    {
        Action<string, string>? handlers;
        lock (_gate)
        {
            if (_earlyOutput is not null)
            {
                _earlyOutput.Add((text, category));
                return;
            }
            handlers = _outputHandlers;
        }
        handlers?.Invoke(text, category);
    }
}
