/*
 * Holds the video presenter's counters as lock-free fields that any thread can update. Latency is
 * kept as a running sum and a sample count, which give an average, plus a maximum that
 * RecordLatency raises and TakeLatencyMax reads and clears.
 */
using System.Threading;

namespace ThunderScreen.Video;

/// <summary>
/// Snapshot container for video presenter counters. All fields mutate via Interlocked.
/// </summary>
internal sealed class VideoCounters
{
    public AtomicCounter FramesReceived { get; } = new();
    public AtomicCounter FramesPresented { get; } = new();
    public AtomicCounter FramesSkipped { get; } = new();
    public AtomicCounter GpuUploads { get; } = new();
    public AtomicCounter CpuUploads { get; } = new();
    public AtomicCounter MediaTypeChanges { get; } = new();
    public AtomicCounter LatencyTicksSum { get; } = new();
    public AtomicCounter LatencySamples { get; } = new();

    private long _latencyMaxTicks;
    private long _lastFrameTicks;

    public long LastFrameTicks
    {
        get => Interlocked.Read(ref _lastFrameTicks);
        set => Interlocked.Exchange(ref _lastFrameTicks, value);
    }

    public void RecordLatency(long ticks)
    {
        LatencyTicksSum.Add(ticks);
        LatencySamples.Increment();
        long prev;
        // Retries until the stored maximum is at least ticks. If another thread changes it in
        // between, the compare fails and the loop reads again. For example, a stored 40 with ticks
        // 50 becomes 50, while ticks 30 leaves it alone.
        while (ticks > (prev = Interlocked.Read(ref _latencyMaxTicks)))
        {
            if (Interlocked.CompareExchange(ref _latencyMaxTicks, ticks, prev) == prev) break;
        }
    }

    /// <summary>
    /// Resets only the maximum, not LatencyTicksSum or LatencySamples.
    /// </summary>
    public long TakeLatencyMax() => Interlocked.Exchange(ref _latencyMaxTicks, 0);
}
