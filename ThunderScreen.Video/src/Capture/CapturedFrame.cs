using ThunderScreen.Logic.Threading;

namespace ThunderScreen.Video.Capture;

/// <summary>
/// One buffered captured frame: the acquired source-reader sample and the clocks that stamp
/// it. ArrivalTicks is a monotonic stopwatch tick; SampleTime is Media Foundation's 100-ns
/// clock.
/// </summary>
internal sealed class CapturedFrame : IMailboxItem
{
    /// <summary>Acquired IMFSample, or 0 for the "no fresh frame" mailbox slot.
    /// </summary>
    public nint Sample { get; set; }

    /// <summary>Monotonic stopwatch tick; 0 for the no-frame slot.</summary>
    public long ArrivalTicks { get; set; }

    /// <summary>Media Foundation sample time in 100-ns units.</summary>
    public long SampleTime { get; set; }

    /// <inheritdoc/>
    public bool HasContent => Sample != 0;
}
