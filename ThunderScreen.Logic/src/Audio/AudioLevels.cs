namespace ThunderScreen.Logic.Audio;

/// <summary>
/// Instantaneous volume measurements on the mix bus.
/// Peak — the maximum of the absolute value over the cycle, RMS — the energy of the cycle.
/// What <see cref="LevelMeter"/> delivered and what the bars in the UI should draw.
/// </summary>
public readonly record struct AudioLevels(float PeakLeft, float PeakRight, float RmsLeft, float RmsRight)
{
    /// <summary>
    /// Linear amplitude -> bar height in the range [0, 1] on the scale of -60 dB..0 dB.
    /// Near-zero amplitudes are treated as silence, since their logarithm is meaningless.
    /// </summary>
    public static double ToMeter(float linear)
    {
        // The -60 dB floor already maps to 0, and this guard also keeps Log10 away from zero,
        // negative or tiny values.
        if (linear <= 1e-6f)
        {
            return 0;
        }

        // Worked example: 0.5 gives about -6.02 dB, which maps to (60 - 6.02) / 60 ≈ 0.9 on the
        // bar.
        var db = 20 * Math.Log10(linear);

        // The clamp keeps amplitudes above 1 at a full bar and anything below -60 dB at an empty
        // one.
        return Math.Clamp((db + 60.0) / 60.0, 0, 1);
    }
}
