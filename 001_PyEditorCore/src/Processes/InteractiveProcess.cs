using System.ComponentModel;
using System.Diagnostics;

namespace PyEditor.Core.Processes;

/// <summary>
/// A child process whose output is needed while it still runs, such as a sign-in that prints a
/// code and then waits for the browser. <see cref="ProcessRunner"/> only reports at the end, so
/// this one hands over each output line as it arrives. Disposing it ends the process tree.
/// </summary>
public sealed class InteractiveProcess : IAsyncDisposable
{
    private readonly Process? _process;

    /// <summary>The exit code once the process has ended and its output is read; -1 when it could not start.</summary>
    public Task<int> Completion { get; }

    private InteractiveProcess(Process? process, Task<int> completion)
    {
        _process = process;
        Completion = completion;
    }

    /// <summary>Starts the command with standard input closed; <paramref name="line"/> runs on a pool thread for every line of stdout and stderr.</summary>
    public static InteractiveProcess Start(ProcessCommand command, Action<string> line)
    {
        var process = new Process { StartInfo = command.ToStartInfo() };
        try
        {
            process.Start();
        }
        catch (Win32Exception error)
        {
            process.Dispose();
            line($"Could not start {command.FileName}: {error.Message}");
            return new InteractiveProcess(null, Task.FromResult(-1));
        }
        process.StandardInput.Close();
        return new InteractiveProcess(process, RunAsync(process, line));
    }

    private static async Task<int> RunAsync(Process process, Action<string> line)
    {
        await Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError));
        await process.WaitForExitAsync();
        return process.ExitCode;

        async Task Pump(StreamReader reader)
        {
            while (await reader.ReadLineAsync() is { } text)
                line(text);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is null)
            return;
        ProcessRunner.KillTree(_process);
        await Completion;
        _process.Dispose();
    }
}
