namespace ThunderScreen.Logic.Audio;

/// <summary>
/// Volume meter: per-cycle peak and RMS on the mix bus.
///
/// The audio thread calculates the statistics, the UI thread draws them.
/// The floats are stored as their int bits, published with Interlocked.Exchange and read with Volatile.Read.
/// </summary>
public sealed class LevelMeter
{
    // Float bits stored as int.
    int _peakLeft;
    /// <summary>
    /// Storing float bits in an int lets each value be published with one atomic exchange.
    /// </summary>
    int _peakRight;
    int _rmsLeft;
    int _rmsRight;

    /// <summary>
    /// Measures the first <c>frames</c> frames of the interleaved stereo buffer <c>stereo</c>.
    /// </summary>
    public void Process(ReadOnlySpan<float> stereo, int frames)
    {
        float peakLeft = 0;
        float peakRight = 0;
        double sumSqLeft = 0;
        double sumSqRight = 0;
        for (var i = 0; i < frames; i++)
        {
            var left = stereo[i * 2];
            var right = stereo[(i * 2) + 1];
            peakLeft = MathF.Max(peakLeft, MathF.Abs(left));
            peakRight = MathF.Max(peakRight, MathF.Abs(right));
            // The sums are kept in double, so long cycles do not lose precision.
            sumSqLeft += left * left;
            sumSqRight += right * right;
        }

        // With zero frames, the peaks and RMS publish as 0 instead of dividing by zero.
        var count = Math.Max(1, frames);
        Interlocked.Exchange(ref _peakLeft, BitConverter.SingleToInt32Bits(peakLeft));
        Interlocked.Exchange(ref _peakRight, BitConverter.SingleToInt32Bits(peakRight));
        Interlocked.Exchange(ref _rmsLeft, BitConverter.SingleToInt32Bits((float)Math.Sqrt(sumSqLeft / count)));
        Interlocked.Exchange(ref _rmsRight, BitConverter.SingleToInt32Bits((float)Math.Sqrt(sumSqRight / count)));
    }

    /// <summary>
    /// Called from the UI thread. The four values are not read atomically together, so they may come from different cycles.
    /// </summary>
    public AudioLevels Read() => new(
        BitConverter.Int32BitsToSingle(Volatile.Read(ref _peakLeft)),
        BitConverter.Int32BitsToSingle(Volatile.Read(ref _peakRight)),
        BitConverter.Int32BitsToSingle(Volatile.Read(ref _rmsLeft)),
        BitConverter.Int32BitsToSingle(Volatile.Read(ref _rmsRight)));

    /// <summary>
    /// Silence (e.g. the source went away) — sets all levels to zero.
    /// </summary>
    public void Reset() => Process([], 0);
}
