namespace ThunderScreen.Logic.Stats;

/// <summary>
/// Fixed-size sliding window over which latency percentiles are computed.
/// A sample is added without allocations (circular buffer); sorting happens only when
/// <see cref="Percentile"/> is called.
/// </summary>
public sealed class LatencyWindow
{
    private readonly long[] _samples;
    private long _count; // `_samples[_count % length]` is the next free slot.

    public LatencyWindow(int capacity = 256)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _samples = new long[capacity];
    }

    /// <summary>
    /// Adds a latency sample, overwriting the oldest one when the window is full.
    /// </summary>
    public void Add(long value)
    {
        var index = Interlocked.Read(in _count);
        _samples[index % _samples.Length] = value;
        // The counter only grows, so the modulo in Add and the Min in Percentile keep working
        // after wrap-around.
        Interlocked.Exchange(ref _count, index + 1);
    }

    /// <summary>
    /// Percentile <paramref name="percentile"/> (0..100) by rank over the window's sorted
    /// samples. Returns 0 when there are no samples.
    /// </summary>
    public long Percentile(double percentile)
    {
        // Until the window fills, only the first _count slots hold samples; afterwards all slots
        // are valid and their order no longer matters because the copy is sorted.
        var capacity = (int)Math.Min(Interlocked.Read(in _count), _samples.Length);
        if (capacity == 0)
        {
            return 0;
        }

        var snapshot = new long[capacity];
        Array.Copy(_samples, snapshot, capacity);
        Array.Sort(snapshot);

        // Nearest-rank method: with 4 samples, p95 gives ceil(3.8)-1 = 3, the largest; p0 gives
        // -1, clamped to index 0.
        var rank = (int)Math.Ceiling(Math.Clamp(percentile, 0.0, 100.0) / 100.0 * capacity) - 1;
        return snapshot[Math.Clamp(rank, 0, capacity - 1)];
    }

    /// <summary>Clears the window so the percentiles reflect only new samples.</summary>
    public void Clear() => Interlocked.Exchange(ref _count, 0);
}
