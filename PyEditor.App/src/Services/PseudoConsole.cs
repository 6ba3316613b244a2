using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PyEditor.App.Services;

/// <summary>
/// A Windows pseudoconsole (ConPTY) with one process attached: the terminal's shell. Output is
/// the raw VT byte stream the page renders; input is written as typed. Events are raised on a
/// reader thread, not the UI thread.
/// </summary>
public sealed class PseudoConsole : IDisposable
{
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private static readonly nint PseudoConsoleAttribute = 0x00020016;
    private const uint Infinite = 0xFFFFFFFF;

    private readonly nint _console;
    private readonly FileStream _input;
    private readonly FileStream _output;
    private readonly SafeWaitHandle _process;
    private readonly Lock _gate = new();
    // The threads start with the console; what they read waits for the first handler, so
    // output and an exit that come before anyone subscribes still reach it.
    private readonly ManualResetEventSlim _outputClaimed = new(), _exitClaimed = new();
    private Action<byte[]>? _onOutput;
    private Action<int>? _onExited;
    private bool _disposed;

    public event Action<byte[]>? Output
    {
        // Adding a handler releases the waiting thread. Output read after every handler is removed
        // is dropped.
        add { _onOutput += value; _outputClaimed.Set(); }
        remove => _onOutput -= value;
    }

    public event Action<int>? Exited
    {
        add { _onExited += value; _exitClaimed.Set(); }
        remove => _onExited -= value;
    }

    public int ProcessId { get; }
    public bool HasExited { get; private set; }

    private PseudoConsole(nint console, FileStream input, FileStream output, SafeWaitHandle process, int processId)
    {
        _console = console;
        _input = input;
        _output = output;
        _process = process;
        ProcessId = processId;
    }

    /// <summary>
    /// Starts <paramref name="commandLine"/> in a new pseudoconsole of the given size, in
    /// <paramref name="directory"/>, with exactly <paramref name="environment"/> as its environment.
    /// </summary>
    /// <exception cref="System.ComponentModel.Win32Exception">The console or the process could not be created.</exception>
    public static PseudoConsole Start(string commandLine, string directory, Dictionary<string, string> environment, short cols, short rows)
    {
        if (!CreatePipe(out var inputRead, out var inputWrite, 0, 0) || !CreatePipe(out var outputRead, out var outputWrite, 0, 0))
            throw new System.ComponentModel.Win32Exception();
        var hr = CreatePseudoConsole(new Coord(cols, rows), inputRead, outputWrite, 0, out var console);
        // The pseudoconsole holds its own duplicates of its ends of the pipes.
        inputRead.Dispose();
        outputWrite.Dispose();
        // hr is an HRESULT, and nonzero means failure. The two pipe ends kept here are closed
        // before throwing.
        if (hr != 0)
        {
            inputWrite.Dispose();
            outputRead.Dispose();
            throw new System.ComponentModel.Win32Exception(hr);
        }

        nint attributes = 0;
        try
        {
            nint size = 0;
            // This first call, with no list, only reports the size needed. Its false result is
            // expected and ignored.
            InitializeProcThreadAttributeList(0, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attributes, 0, PseudoConsoleAttribute, console, IntPtr.Size, 0, 0))
                throw new System.ComponentModel.Win32Exception();

            var startup = new StartupInfoEx { AttributeList = attributes };
            // Size must cover the extended structure for CreateProcess to read AttributeList under
            // ExtendedStartupInfoPresent.
            startup.StartupInfo.Size = Marshal.SizeOf<StartupInfoEx>();
            // A Unicode environment block: "name=value" entries, each ended by a NUL, then one more NUL.
            var block = new StringBuilder();
            // Windows expects the environment block sorted by name without regard to case.
            foreach (var (name, value) in environment.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                block.Append(name).Append('=').Append(value).Append('\0');
            block.Append('\0');
            // The command line goes in a writable StringBuilder because CreateProcess may modify
            // that buffer.
            if (!CreateProcess(null, new StringBuilder(commandLine), 0, 0, false,
                    ExtendedStartupInfoPresent | CreateUnicodeEnvironment, block.ToString(), directory, ref startup, out var info))
                throw new System.ComponentModel.Win32Exception();
            // Only the process handle is kept; WaitForExit disposes it.
            CloseHandle(info.Thread);

            var pty = new PseudoConsole(console, new FileStream(inputWrite, FileAccess.Write), new FileStream(outputRead, FileAccess.Read),
                new SafeWaitHandle(info.Process, ownsHandle: true), info.ProcessId);
            pty.StartThreads();
            return pty;
        }
        catch
        {
            ClosePseudoConsole(console);
            inputWrite.Dispose();
            outputRead.Dispose();
            throw;
        }
        finally
        {
            // The attribute list is used only by CreateProcess, so it is freed on both the success
            // and the failure path.
            if (attributes != 0)
            {
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
        }
    }

    public void Write(string text)
    {
        lock (_gate)
        {
            // After Dispose, writes are silently dropped.
            if (_disposed) return;
            var bytes = Encoding.UTF8.GetBytes(text);
            try
            {
                _input.Write(bytes);
                _input.Flush();
            }
            // The shell may have exited and closed its end: typing into it then goes nowhere.
            catch (IOException) { }
        }
    }

    public void Resize(short cols, short rows)
    {
        lock (_gate)
        {
            // The lock keeps a resize from racing ClosePseudoConsole in Dispose.
            if (!_disposed) ResizePseudoConsole(_console, new Coord(cols, rows));
        }
    }

    /// <summary>Ends the shell and everything it started, then closes the console.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Only the flag is set under the lock. Write and Resize then see _disposed and stop
            // touching the console before it is closed below.
            _disposed = true;
        }
        // Releases the reader threads when no handler ever subscribed; otherwise they would wait
        // on the claims forever.
        _outputClaimed.Set();
        _exitClaimed.Set();
        try
        {
            // Kill runs only while the exit thread has not seen the shell end. If the process is
            // already gone, the exception is swallowed.
            if (!HasExited) Process.GetProcessById(ProcessId).Kill(entireProcessTree: true);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        // Closing the console ends the output stream, which stops the reader thread.
        ClosePseudoConsole(_console);
        _input.Dispose();
    }

    private void StartThreads()
    {
        new Thread(ReadOutput) { IsBackground = true, Name = "PseudoConsole output" }.Start();
        new Thread(WaitForExit) { IsBackground = true, Name = "PseudoConsole exit" }.Start();
    }

    private void ReadOutput()
    {
        var buffer = new byte[16 * 1024];
        try
        {
            _outputClaimed.Wait();
            int read;
            while ((read = _output.Read(buffer, 0, buffer.Length)) > 0)
                _onOutput?.Invoke(buffer[..read]);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        finally
        {
            // The reader thread disposes the output stream itself once reading ends.
            _output.Dispose();
        }
    }

    private void WaitForExit()
    {
        WaitForSingleObject(_process, Infinite);
        GetExitCodeProcess(_process, out var code);
        _process.Dispose();
        // Dispose reads HasExited to decide whether to kill the process tree.
        HasExited = true;
        _exitClaimed.Wait();
        // The exit code arrives unsigned; the cast wraps, so 0xFFFFFFFF becomes -1.
        _onExited?.Invoke((int)code);
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Coord(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved2Pointer, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public nint AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, nint attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out nint console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(nint console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(nint console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string? application, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint flags, string environment, string directory, ref StartupInfoEx startup, out ProcessInformation info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeWaitHandle process, out uint code);
}
