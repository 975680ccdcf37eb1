using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ThunderScreen.Logic.Audio;

/// <summary>
/// A fixed, bounded single-producer/single-consumer float buffer for the audio domain.
/// The producer checks the free space first and hands over only the batch that fits; overrunning
/// never overwrites old data. The consumer reads only the samples that are actually ready.
/// </summary>
public sealed class SpscRingBuffer
{
    /// <summary>
    /// Slot count is always a power of two, so an index maps to a slot with a mask instead of a
    /// modulo.
    /// </summary>
    private readonly float[] _buffer;
    private readonly int _mask;
    /// <summary>
    /// Both indices only grow and are never wrapped, so their difference is the fill level; the
    /// producer alone advances this one and the consumer alone advances the read index.
    /// </summary>
    private long _writeIndex;
    private long _readIndex;
    private long _overflowSamples;

    public SpscRingBuffer(int minimumCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(minimumCapacity, 2);
        var capacity = 1;
        // Rounds up to the next power of two, e.g. 1000 gives 1024 and 1024 stays 1024.
        while (capacity < minimumCapacity)
        {
            capacity <<= 1;
        }

        _buffer = new float[capacity];
        _mask = capacity - 1;
    }

    public int Capacity => _buffer.Length;
    /// <summary>
    /// Each index is read on its own, so from a third thread this is a snapshot that may already be
    /// stale.
    /// </summary>
    public int AvailableToRead => (int)(Volatile.Read(in _writeIndex) - Volatile.Read(in _readIndex));
    public int AvailableToWrite => Capacity - AvailableToRead;

    /// <summary>Total of overflow samples written off as lost, counted atomically.</summary>
    public long OverflowSamples => Interlocked.Read(in _overflowSamples);

    /// <summary>Writes only the prefix that fits, returns the number written and counts the tail as overflow.</summary>
    public int Write(ReadOnlySpan<float> samples)
    {
        // Only the producer writes this index, so a plain read is enough here.
        var writeIndex = _writeIndex;
        var readIndex = Volatile.Read(in _readIndex);
        var free = Capacity - (int)(writeIndex - readIndex);
        var count = Math.Min(samples.Length, free);

        if (count > 0)
        {
            // The mask keeps the low bits, e.g. index 1030 with capacity 1024 lands in slot 6.
            var offset = (int)(writeIndex & _mask);
            var firstPart = Math.Min(count, Capacity - offset);
            samples[..firstPart].CopyTo(_buffer.AsSpan(offset, firstPart));
            if (count > firstPart)
            {
                samples[firstPart..count].CopyTo(_buffer.AsSpan(0, count - firstPart));
            }

            // Published only after the samples are copied, so the consumer never sees a slot
            // before its data.
            Volatile.Write(ref _writeIndex, writeIndex + count);
        }

        if (count < samples.Length)
        {
            // The tail that does not fit is dropped and counted, and unread data is never
            // overwritten.
            Interlocked.Add(ref _overflowSamples, samples.Length - count);
        }

        return count;
    }

    /// <summary>Reads only what is there and returns the number of samples actually filled.</summary>
    public int Read(Span<float> destination)
    {
        var readIndex = _readIndex;
        var writeIndex = Volatile.Read(in _writeIndex);
        var available = writeIndex - readIndex;
        var count = Math.Min(destination.Length, (int)available);

        if (count > 0)
        {
            var offset = (int)(readIndex & _mask);
            var firstPart = Math.Min(count, Capacity - offset);
            _buffer.AsSpan(offset, firstPart).CopyTo(destination);
            if (count > firstPart)
            {
                _buffer.AsSpan(0, count - firstPart).CopyTo(destination[firstPart..]);
            }

            // Moving the read index last frees the slots only after they have been copied out.
            Volatile.Write(ref _readIndex, readIndex + count);
        }

        return count;
    }

    /// <summary>Skips only what is actually available and returns the number of samples skipped.</summary>
    public int Skip(int count)
    {
        var readIndex = _readIndex;
        var writeIndex = Volatile.Read(in _writeIndex);
        // A negative request skips nothing, and a request larger than the fill level skips only
        // what is there.
        var dropped = Math.Clamp(count, 0, (int)(writeIndex - readIndex));
        Volatile.Write(ref _readIndex, readIndex + dropped);
        return dropped;
    }
}
