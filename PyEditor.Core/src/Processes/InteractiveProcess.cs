using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PyEditor.Core.Localization;

namespace PyEditor.Core.Processes;

/// <summary>
/// A program whose output is needed while it still runs: the Run panel's script, the Python
/// console, a sign-in that prints a code and then waits for the browser. <see cref="ProcessRunner"/>
/// reports only at the end, and a prompt such as <c>input("Name: ")</c> ends no line and waits for
/// an answer, so output arrives here as it is read and stdin stays open until
/// <see cref="CloseInput"/>. Disposing it ends the process tree.
/// </summary>
public sealed class InteractiveProcess : IAsyncDisposable
{
    private readonly Process? _process;
    /// <summary>One writer at a time, so a console block and a typed line cannot interleave.</summary>
    private readonly SemaphoreSlim _inputGate = new(1, 1);

    /// <summary>The exit code once the process has ended and its output is read; -1 when it could not start.</summary>
    public Task<int> Completion { get; }

    public int? ProcessId => _process is { } process && !Completion.IsCompleted ? process.Id : null;

    public bool HasExited => Completion.IsCompleted;

    private InteractiveProcess(Process? process, Task<int> completion)
    {
        _process = process;
        Completion = completion;
    }

    /// <summary>
    /// Starts the command; <paramref name="output"/> runs on a pool thread with each piece of
    /// stdout or stderr text as soon as it is read.
    /// </summary>
    public static InteractiveProcess Start(ProcessCommand command, Action<string> output)
    {
        var process = new Process { StartInfo = command.ToStartInfo() };
        try
        {
            process.Start();
        }
        catch (Win32Exception error)
        {
            process.Dispose();
            output(AppText.F($"Could not start {command.FileName}: {error.Message}") + "\n");
            return new InteractiveProcess(null, Task.FromResult(-1));
        }
        return new InteractiveProcess(process, RunAsync(process, output));
    }

    private static async Task<int> RunAsync(Process process, Action<string> output)
    {
        await Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError));
        await process.WaitForExitAsync();
        return process.ExitCode;

        async Task Pump(StreamReader reader)
        {
            // StreamReader returns what one pipe read decoded, so a prompt without a line break is
            // handed over at once, and a character split across two reads is kept whole.
            var buffer = new char[4096];
            try
            {
                int count;
                while ((count = await reader.ReadAsync(buffer)) > 0)
                    output(new string(buffer, 0, count));
            }
            catch (IOException) { /* the pipe broke when the tree was killed */ }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Writes text to the program's stdin; text for a program that has ended or closed its input is dropped.</summary>
    public async Task WriteAsync(string text)
    {
        if (_process is null || HasExited) return;
        await _inputGate.WaitAsync();
        try
        {
            await _process.StandardInput.WriteAsync(text);
            await _process.StandardInput.FlushAsync();
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException) { }
        finally
        {
            _inputGate.Release();
        }
    }

    /// <summary>Ends the program's input, as Ctrl+Z/Ctrl+D at a terminal does: a read then sees end of file.</summary>
    public void CloseInput()
    {
        try { _process?.StandardInput.Close(); }
        catch (Exception error) when (error is IOException or InvalidOperationException) { }
    }

    /// <summary>
    /// Sends Ctrl+C, so Python raises KeyboardInterrupt where the program is and the user sees its
    /// traceback, where Stop would end it without one. Returns false when it could not be sent.
    /// </summary>
    public bool Interrupt()
    {
        if (_process is null || HasExited) return false;
        return OperatingSystem.IsWindows() ? InterruptOnWindows(_process.Id) : Kill(_process.Id, SignalInterrupt) == 0;
    }

    /// <summary>Ends the program and everything it started.</summary>
    public void Stop()
    {
        if (_process is not null) ProcessRunner.KillTree(_process);
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is null) return;
        Stop();
        await Completion;
        _process.Dispose();
    }

    /// <summary>
    /// A Ctrl+C reaches the processes of one console only. The child was started without a window
    /// but with a console of its own, so the editor (a windowed program with no console) joins that
    /// console for a moment, ignores the event itself and raises it for everyone attached.
    /// </summary>
    private static bool InterruptOnWindows(int processId)
    {
        if (!AttachConsole((uint)processId)) return false;
        try
        {
            SetConsoleCtrlHandler(IntPtr.Zero, true);
            return GenerateConsoleCtrlEvent(CtrlCEvent, 0);
        }
        finally
        {
            FreeConsole();
            // The ignore flag is inherited by processes started later, so it is cleared once the
            // event, which is delivered on its own thread, has had time to arrive.
            _ = Task.Delay(500).ContinueWith(_ => SetConsoleCtrlHandler(IntPtr.Zero, false), TaskScheduler.Default);
        }
    }

    private const uint CtrlCEvent = 0;
    private const int SignalInterrupt = 2;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int Kill(int processId, int signal);
}
