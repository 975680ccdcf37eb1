using System.Threading;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Logic.Rendering;

/// <summary>
/// The video settings the render loop reads every frame.
/// </summary>
/// <remarks>
/// <para>
/// Relevant settings must apply to the <i>next</i> frame rather than the next pipeline restart —
/// switching scaling, present mode, colour matrix or delay should not restart capture, decode or
/// present.
/// </para>
/// <para>
/// Plain atomic reads rather than a settings lock, because the render loop reads this at high Hz
/// and must not block on someone editing the page. A frame rendered with a mixture of old and new
/// values during a rapid change would be invisible anyway, so a lock would buy nothing. The
/// version counter lets the loop notice a change and record it once, rather than comparing the
/// whole set every frame.
/// </para>
/// </remarks>
public sealed class LiveVideoSettings
{
    // Stored as int for Volatile/Interlocked; the public surface is the typed properties below.
    private int _scaling;
    /// <summary>
    /// Each enum is held as its int value so Volatile and Interlocked can operate on it, and
    /// casting back on read gives the typed property.
    /// </summary>
    private int _presentMode;
    private int _matrix;
    private int _range;
    private int _videoDelayMs;
    private int _version;

    /// <summary>The scaling mode frames are currently placed with.</summary>
    public ScalingMode Scaling
    {
        get => (ScalingMode)Volatile.Read(in _scaling);
        set => Set(ref _scaling, (int)value);
    }

    /// <summary>The present mode in effect. Whether allow-tearing is actually active is decided elsewhere and reported, not assumed.</summary>
    public PresentMode PresentMode
    {
        get => (PresentMode)Volatile.Read(in _presentMode);
        set => Set(ref _presentMode, (int)value);
    }

    /// <summary>
    /// The colour-matrix hint.
    /// </summary>
    /// <remarks>A <i>hint</i>: it is only honoured when the device did not supply the matrix itself, and it changes nothing about the colour path.</remarks>
    public ColorMatrixSetting Matrix
    {
        get => (ColorMatrixSetting)Volatile.Read(in _matrix);
        set => Set(ref _matrix, (int)value);
    }

    /// <summary>The colour-range hint used by the video-colour effect when no explicit direction has been chosen.</summary>
    public ColorRangeSetting Range
    {
        get => (ColorRangeSetting)Volatile.Read(in _range);
        set => Set(ref _range, (int)value);
    }

    /// <summary>
    /// The video delay, in milliseconds — how long the source is held before it is displayed, to
    /// line the broadcast monitor up with other equipment on the signal path. <c>0</c> shows the
    /// newest frame; above zero the render loop schedules each frame by its capture timestamp.
    /// </summary>
    /// <remarks>
    /// Read at the start of a frame only, like every other field here: changing the delay mid-frame
    /// could step the picture, so the new value waits for the next one. Clamped to 0–300 ms by the
    /// setter.
    /// </remarks>
    public int VideoDelayMs
    {
        get => Volatile.Read(in _videoDelayMs);
        // Clamping before Set means an out-of-range write equal to the current clamped value does
        // not bump the version.
        set => Set(ref _videoDelayMs, Math.Clamp(value, 0, 300));
    }

    /// <summary>A counter that advances on every change, so the render loop notices once per frame without comparing everything.</summary>
    public int Version => Volatile.Read(in _version);

    private void Set(ref int field, int value)
    {
        // Writing the same value again is skipped, so the version changes only when a value
        // actually differs.
        if (Volatile.Read(in field) == value)
            return;

        // The field is written before the version is bumped, so a reader that observes the new
        // version also reads the new value.
        Volatile.Write(ref field, value);
        // After the write, so a reader that sees the new version also sees the new values.
        Interlocked.Increment(ref _version);
    }
}
