namespace ThunderScreen.Logic.Stats;

/// <summary>
/// Immutable snapshot of the audio chain's state.
/// </summary>
public sealed record AudioPipelineStats
{
    /// <summary>Active input device.</summary>
    public string Input { get; init; } = "—";

    /// <summary>Active output device.</summary>
    public string Output { get; init; } = "—";

    /// <summary>Input sample rate (Hz).</summary>
    public int InputSampleRate { get; init; } = 0;

    /// <summary>Output sample rate (Hz); may differ because of resampling.</summary>
    public int OutputSampleRate { get; init; } = 0;

    /// <summary>Current buffer level, measured in milliseconds of audio.</summary>
    public double BufferLevelMs { get; init; } = 0.0;

    /// <summary>Buffer target in milliseconds.</summary>
    public double BufferTargetMs { get; init; } = 0.0;

    /// <summary>Drift between the clocks in parts per million.</summary>
    public double DriftPpm { get; init; } = 0.0;

    /// <summary>Total number of underruns.</summary>
    public long Underruns { get; init; } = 0;

    /// <summary>Samples dropped because the buffer overflowed.</summary>
    public long OverflowSamples { get; init; } = 0;

    /// <summary>Number of hard resyncs triggered.</summary>
    public long HardResyncs { get; init; } = 0;

    /// <summary>Discontinuities detected.</summary>
    public long Discontinuities { get; init; } = 0;

    /// <summary>
    /// Short informative text for tooltips or a summary, formatted with the invariant culture.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant(
            $"{Input} ({InputSampleRate} Hz) → {Output} ({OutputSampleRate} Hz), buffer {BufferLevelMs:0.0}/{BufferTargetMs:0} ms, drift {DriftPpm:+0;-0;0} ppm, underruns {Underruns}, overflow {OverflowSamples} samples, resyncs {HardResyncs}, discontinuities {Discontinuities}");
}
