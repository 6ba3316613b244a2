/*
 * Delays an action until Trigger has not been called for the given interval, then posts it to the
 * supplied context. Trigger swaps in a fresh cancellation source under the lock, canceling the
 * earlier one, and Dispose cancels the pending one.
 */
namespace PyEditor.Desktop;

/// <summary>Posts an action to <paramref name="context"/> after a quiet interval; re-trigger to reset.</summary>
public sealed class Debouncer : IDisposable
{
    private readonly SynchronizationContext context;
    private readonly TimeSpan interval;
    private readonly Action action;
    private readonly Lock _gate = new();
    private CancellationTokenSource? _pending;

    public Debouncer(SynchronizationContext context, TimeSpan interval, Action action)
    {
        this.context = context;
        this.interval = interval;
        this.action = action;
    }

    public void Trigger()
    {
        CancellationTokenSource source;
        lock (_gate)
        {
            _pending?.Cancel();
            _pending = source = new CancellationTokenSource();
        }

        Task.Delay(interval, source.Token).ContinueWith(t =>
        {
            // A canceled delay stops here, so a burst of triggers runs the action once.
            if (t.IsCanceled) return;
            context.Post(_ => action(), null);
        }, TaskScheduler.Default);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _pending?.Cancel();
        }
    }
}
