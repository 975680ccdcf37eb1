namespace ThunderScreen.Logic.Threading;

/// <summary>
/// Bounds blocking work to a wall-clock window.
/// </summary>
public static class Timebox
{
    /// <summary>
    /// Runs <paramref name="work"/> on its own MTA thread and waits at most
    /// <paramref name="timeout"/> for it to finish. On timeout the thread is abandoned and left to
    /// finish on its own; the returned outcome is <see cref="TimeboxOutcome.TimedOut"/>.
    /// </summary>
    /// <remarks>
    /// On timeout, the work is neither cancelled nor joined; the caller is responsible for
    /// treating whatever it was acquiring as unusable.
    /// </remarks>
    public static TimeboxResult<T> Run<T>(Func<T> work, TimeSpan timeout, string threadName)
    {
        ArgumentNullException.ThrowIfNull(work);

        T? value = default;
        Exception? error = null;
        using ManualResetEventSlim done = new(false);

        // Boolean acting as a one-way sticky flag.
        int abandoned = 0;

        Thread thread = new(() =>
        {
            try
            {
                value = work();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                // Skipped entirely once the caller times out.
                if (Volatile.Read(ref abandoned) == 0)
                {
                    try
                    {
                        done.Set();
                    }

                    // A signal landing at that moment is harmless: nothing waits on an
                    // abandoned event.
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        })
        {
            // Background so an abandoned, still-blocked thread cannot keep the process alive on
            // exit.
            IsBackground = true,
            Name = threadName,
        };

        try
        {
            // Best effort: where apartment states are unsupported the thread runs as it is.
            thread.TrySetApartmentState(ApartmentState.MTA);
        }
        catch (PlatformNotSupportedException)
        {
        }

        thread.Start();

        // Results are read only after the event is set, which orders the worker's writes to value
        // and error before these reads.
        if (!done.Wait(timeout))
        {
            // Raised before returning so a worker finishing later skips the signal on the event
            // being disposed by the using.
            Volatile.Write(ref abandoned, 1);
            return new TimeboxResult<T>(TimeboxOutcome.TimedOut, default, new TimeoutException($"'{threadName}' did not finish within {timeout.TotalSeconds:0.#} s."));
        }

        // A thrown exception wins over any value, and a faulted result always carries default.
        return error is null ? new TimeboxResult<T>(TimeboxOutcome.Completed, value, null) : new TimeboxResult<T>(TimeboxOutcome.Faulted, default, error);
    }
}
