using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace PyEditor.App;

/// <summary>
/// The entry point (the XAML-generated Main is disabled in the project file). Py Editor runs as one
/// process: a second launch hands its activation, and with it its command line, to the first
/// instance, whose App opens the paths, and then exits.
/// </summary>
public static class Program
{
    private const uint CwmoDefault = 0;
    private const uint Infinite = 0xFFFFFFFF;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateEvent(nint attributes, bool manualReset, bool initialState, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetEvent(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("ole32.dll")]
    private static extern uint CoWaitForMultipleObjects(uint flags, uint timeout, uint count, nint[] handles, out uint index);

    [STAThread]
    private static int Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        if (RedirectedToFirstInstance())
            return 0;
        Application.Start(start =>
        {
            // The same start-up as the generated Main: awaits in the app resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }

    /// <summary>
    /// True when another instance already owns the key and has received this launch's activation.
    /// </summary>
    private static bool RedirectedToFirstInstance()
    {
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        var first = AppInstance.FindOrRegisterForKey("PyEditor");
        if (first.IsCurrent)
            return false;
        // The redirect runs on a worker thread while this STA thread waits with COM pumping, so the
        // call can marshal back to this thread without a deadlock.
        var done = CreateEvent(0, true, false, null);
        _ = Task.Run(() =>
        {
            // A failed redirect still releases the wait, so this launch exits instead of hanging.
            try { first.RedirectActivationToAsync(activation).AsTask().Wait(); }
            finally { SetEvent(done); }
        });
        CoWaitForMultipleObjects(CwmoDefault, Infinite, 1, [done], out _);
        CloseHandle(done);
        return true;
    }
}
