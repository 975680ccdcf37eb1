using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ThunderScreen.Logic.Audio;

/// <summary>
/// Фиксированный ограниченный single-producer/single-consumer float-буфер audio-домена.
/// Производитель заранее оценивает место и передает только вмещающийся пакет; обгон не
/// перезаписывает старые данные. Потребитель вычитывает только фактически готовые семплы.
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

    /// <summary>Атомарно учитываемый общий объем выписанных в потерю семплов переполнения.</summary>
    public long OverflowSamples => Interlocked.Read(in _overflowSamples);

    /// <summary>Записывает только вмещающийся префикс, возвращает обработанное число и учитывает хвост как переполнение.</summary>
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

    /// <summary>Читает только наличное и возвращает число фактически заполненных семплов.</summary>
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

    /// <summary>Пропускает только фактически доступное и возвращает число пропущенных семплов.</summary>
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
