using System.Threading;

namespace ThunderScreen.Video;

/// <summary>Lock-free signed 64-bit counter. Use Interlocked.Increment / Add / Read.</summary>
internal sealed class AtomicCounter
{
    /// <summary>
    /// Take exchanges with zero, so increments between reports are never lost.
    /// </summary>
    private long _value;

    /// <summary>
    /// Interlocked.Read keeps 64-bit reads untorn on 32-bit platforms.
    /// </summary>
    public long Value => Interlocked.Read(ref _value);

    public void Increment() => Interlocked.Increment(ref _value);

    public void Add(long amount) => Interlocked.Add(ref _value, amount);

    /// <summary>Atomically read and reset to zero, return the previous value.</summary>
    public long Take() => Interlocked.Exchange(ref _value, 0);
}
