namespace ThunderScreen.Logic.Stats;

/// <summary>
/// Immutable snapshot of the video pipeline's state.
/// </summary>
public sealed record VideoPipelineStats
{
    /// <summary>Frames received per second.</summary>
    public double InputFps { get; init; } = 0.0;

    /// <summary>Frames actually presented per second.</summary>
    public double PresentedFps { get; init; } = 0.0;

    /// <summary>Running total of frames received.</summary>
    public long FramesReceived { get; init; } = 0;

    /// <summary>Running total of frames actually shown.</summary>
    public long FramesPresented { get; init; } = 0;

    /// <summary>Frames dropped.</summary>
    public long FramesDropped { get; init; } = 0;

    /// <summary>Frames skipped.</summary>
    public long FramesSkipped { get; init; } = 0;

    /// <summary>Average latency in milliseconds.</summary>
    public double LatencyAverageMs { get; init; } = 0.0;

    /// <summary>Highest latency observed, in milliseconds.</summary>
    public double LatencyMaxMs { get; init; } = 0.0;

    /// <summary>95th percentile of the latency, in milliseconds.</summary>
    public double LatencyP95Ms { get; init; } = 0.0;

    /// <summary>Frames dropped per second.</summary>
    public double DroppedPerSecond { get; init; } = 0.0;

    /// <summary>V-Sync state.</summary>
    public bool VSync { get; init; } = true;

    /// <summary>Fullscreen state.</summary>
    public bool Fullscreen { get; init; } = false;

    /// <summary>True when presenting without V-Sync, accepting tearing.</summary>
    public bool TearingActive { get; init; } = false;

    /// <summary>Label of the active upload path.</summary>
    public string UploadPath { get; init; } = "—";

    /// <summary>The device's active format.</summary>
    public string ActiveFormat { get; init; } = "—";

    /// <summary>Active colour space.</summary>
    public string ColorSpace { get; init; } = "—";

    /// <summary>Name of the video adapter.</summary>
    public string Adapter { get; init; } = "—";

    /// <summary>Time in ms since the last frame received; -1 if there has been none yet.</summary>
    public double MillisecondsSinceLastFrame { get; init; } = -1.0;

    /// <summary>
    /// Short informative text for tooltips or a summary, formatted with the invariant culture.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant(
            $"in {InputFps:0.0} fps, presented {PresentedFps:0.0} fps, dropped {FramesDropped}, skipped {FramesSkipped}, latency avg {LatencyAverageMs:0.0} ms p95 {LatencyP95Ms:0.0} ms max {LatencyMaxMs:0.0} ms, {(VSync ? "vsync" : TearingActive ? "tearing" : "no-vsync")}, path {UploadPath}, {ActiveFormat}, {ColorSpace}, {Adapter}");
}
