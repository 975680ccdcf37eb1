namespace ThunderScreen.Logic.Threading;

/// <summary>
/// Invokes an action only after a quiet period: each <see cref="Trigger"/> restarts the
/// delay, so a burst collapses into a single invocation that fires <see cref="Delay"/>
/// after the last one.
/// </summary>
/// <remarks>
/// Thread-safe. The action runs on a <see cref="Timer"/> pool thread,
/// and an exception it throws is reported through <see cref="Error"/> rather than faulting the pool.
/// </remarks>
public sealed class Debouncer : IDisposable
{
    private readonly Action _action;
    private readonly Timer _timer;
    private readonly object _runGate = new();
    private int _disposed;

    public Debouncer(TimeSpan delay, Action action)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(delay, TimeSpan.Zero);
        Delay = delay;
        _action = action ?? throw new ArgumentNullException(nameof(action));
        // Created disarmed; only Trigger arms it, and as one-shot so a quiet period fires once.
        _timer = new Timer(_ => Run(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>The quiet period that must elapse after the last <see cref="Trigger"/> before the action runs.</summary>
    public TimeSpan Delay
    {
        get;
    }

    /// <summary>
    /// Raised if the delayed action throws. The debounce target has no caller to
    /// deliver the exception to, so it is reported here instead of faulting the
    /// thread pool.
    /// </summary>
    public event Action<Exception>? Error;

    /// <summary>
    /// Restarts the quiet period. Repeated calls within it coalesce - the action runs
    /// once, <see cref="Delay"/> after the last. A no-op once disposed.
    /// </summary>
    public void Trigger()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        try
        {
            // Rescheduling an armed timer replaces its due time, which is what collapses a burst
            // into one run.
            _timer.Change(Delay, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // A Trigger racing Dispose loses cleanly.
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _timer.Dispose();
    }

    private void Run()
    {
        // A callback already queued when Dispose ran still arrives; this check keeps it from
        // invoking the action.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Serialized because the pool can overlap the callback with itself when the
        // delay is short and the action is slow.
        lock (_runGate)
        {
            try
            {
                _action();
            }
            catch (Exception ex)
            {
                // If no handler is attached the exception is swallowed here.
                Error?.Invoke(ex);
            }
        }
    }
}
