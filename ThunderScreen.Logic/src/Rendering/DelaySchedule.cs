namespace ThunderScreen.Logic.Rendering;

/// <summary>
/// Decides, for each monitor refresh, which frame the output shows so it leaves the source a
/// fixed <i>D</i> milliseconds after it was captured — the broadcast monitor's video delay.
/// </summary>
/// <remarks>
/// <para>
/// A video delay exists to line the local picture up with a signal that was processed somewhere
/// else: the two routes have different latencies, and without a delay the local monitor may lead
/// the other one. The wait is a fixed budget — a monitor picturing the <i>next</i> cue while the
/// source is still on the <i>previous</i> one is the failure this exists to prevent, so the delay
/// must never stretch to absorb load.
/// </para>
/// <para>
/// Pure and standalone (no Win32), beside the renderer's ring of delay textures: the ring holds the newest
/// frames, and this class turns the arrival times it keeps into a per-refresh choice. Where there
/// is no delay — the default — the caller does not consult it and every refresh keeps the newest
/// frame.
/// </para>
/// <para>
/// <see cref="Overwritten"/> counts the frames gone before they were shown — a value above zero
/// while a delay is set means the ring is too small, and the settings page should say so rather
/// than the delay quietly becoming shorter. "The chosen frame" is addressed by <i>arrival time</i>
/// here and mapped to a slot at the last moment — see <see cref="ArrivalOf"/>.
/// </para>
/// <para>Exactly one thread — the render thread — may drive this type.</para>
/// </remarks>
public sealed class DelaySchedule
{
    /// <summary>
    /// Arrival times indexed by sequence number modulo capacity; slot contents are valid only for
    /// sequences in [_written − Capacity, _written).
    /// </summary>
    private readonly long[] _arrival;
    /// <summary>
    /// Total frames ever pushed, so _written − 1 is the newest sequence and _written % Capacity is
    /// the next slot to fill.
    /// </summary>
    private long _written;
    /// <summary>
    /// Sequence of the last frame handed out; −1 means nothing has been shown, so the search floor
    /// starts at zero.
    /// </summary>
    private long _lastShown = -1;

    /// <summary>Initializes an empty schedule.</summary>
    /// <param name="capacity">
    /// Slots — enough to hold every frame that arrives within the largest delay allowed.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="capacity"/> is below two — one slot to show, at least one more behind it.
    /// </exception>
    public DelaySchedule(int capacity)
    {
        // With one slot, every push would overwrite the frame on screen, leaving nothing older to
        // choose.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        _arrival = new long[capacity];
    }

    /// <summary>The slot count.</summary>
    public int Capacity => _arrival.Length;

    /// <summary>Frames pushed into slots that held an unshown frame — above zero means data loss and an undersized ring.</summary>
    public long Overwritten { get; private set; }

    /// <summary>
    /// Slots to request for a delay of <paramref name="delayMs"/> at <paramref name="fps"/>: the
    /// frames that arrive inside one delay window, plus room for the incoming frame and one
    /// mid-selection. At least two.
    /// </summary>
    /// <remarks>
    /// A frame rate below one is treated as one.
    /// </remarks>
    public static int SlotsFor(double delayMs, double fps) =>
        Math.Max(2, (int)Math.Ceiling(delayMs * Math.Max(1.0, fps) / 1000.0) + 2);

    /// <summary>Stores a newly completed frame with its arrival time <paramref name="arrivalTicks"/>.</summary>
    /// <returns>The slot now holding the frame.</returns>
    public int Push(long arrivalTicks)
    {
        // A frame is lost when the slot about to be reused holds sequence seq − Capacity and that
        // sequence is newer than the last one shown. Example: capacity 4, seq 6, last shown 1
        // overwrites sequence 2, which was never shown.
        var seq = _written;
        if (seq - _arrival.Length > _lastShown && seq >= _arrival.Length)
            Overwritten++;

        // The long sequence keeps growing; only the slot index wraps, so ordering survives the
        // wrap.
        var slot = (int)(seq % _arrival.Length);
        _arrival[slot] = arrivalTicks;
        _written = seq + 1;
        return slot;
    }

    /// <summary>
    /// Picks the output slot for this refresh: the newest frame that arrived at or before
    /// <c>nowTicks − delayTicks</c> — i.e. the newest frame at least <paramref name="delayTicks"/> old
    /// — and not one already shown, since a monitor only ever moves forward.
    /// </summary>
    /// <returns>
    /// The chosen slot; <c>-1</c> — keep showing what is already up — when nothing new has aged
    /// enough yet.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A frame whose age lands just <i>before</i> the target is shown at a later refresh instead, so
    /// the error is under one refresh and never early — the property the delay exists for.
    /// </para>
    /// <para>
    /// Unshown frames older than the chosen one are skipped; the search starts at the frame after
    /// the last one shown.
    /// </para>
    /// </remarks>
    public int TakeDue(long nowTicks, long delayTicks)
    {
        // Any frame that arrived at or before this tick is at least delayTicks old. Example: now
        // 1000, delay 300 gives deadline 700.
        var deadline = nowTicks - delayTicks;
        // The floor skips frames already shown and frames whose slots have been reused, whichever
        // is later.
        var lo = Math.Max(_lastShown + 1, _written - _arrival.Length);

        long chosen = -1;
        // Walking newest to oldest, the first frame at or before the deadline is the newest due
        // one; older due frames are skipped.
        for (var p = _written - 1; p >= lo; p--)
        {
            if (_arrival[p % _arrival.Length] <= deadline)
            {
                chosen = p;
                break;
            }
        }

        // Nothing between the floor and the newest frame is old enough yet, so the caller keeps
        // the current picture.
        if (chosen < 0)
            return -1;

        // Moving the floor past the chosen frame is what stops the output from ever stepping
        // backwards.
        _lastShown = chosen;
        return (int)(chosen % _arrival.Length);
    }

    /// <summary>The arrival time of the frame in <paramref name="slot"/>.</summary>
    public long ArrivalOf(int slot) => _arrival[slot];

    /// <summary>
    /// Ticks from <paramref name="nowTicks"/> until the oldest unshown frame falls due — zero when it
    /// is already due. <see langword="null"/> once every frame has been shown.
    /// </summary>
    /// <remarks>
    /// The render loop's wake deadline while a delay is set. <see cref="TakeDue"/> remains what
    /// decides which frame is shown (a frame may arrive during the wait); this says <i>when</i> it
    /// is worth asking.
    /// </remarks>
    public long? TicksUntilNextDue(long nowTicks, long delayTicks)
    {
        // The same floor as TakeDue, so both agree on which frames still count as unshown.
        var lo = Math.Max(_lastShown + 1, _written - _arrival.Length);
        if (lo >= _written)
            return null;

        // The oldest unshown frame falls due first, because arrival times rise with sequence.
        // Example: arrival 500, delay 300, now 700 gives 100 ticks to wait.
        var due = _arrival[lo % _arrival.Length] + delayTicks;
        return Math.Max(0, due - nowTicks);
    }

    /// <summary>Forgets everything held and all counters; the capacity is kept.</summary>
    /// <remarks>Called when the stream stops, so the next run starts the sequence from zero.</remarks>
    public void Reset()
    {
        // Slot contents are not cleared, because the floor derived from _written = 0 already puts
        // every slot out of range.
        _written = 0;
        _lastShown = -1;
        Overwritten = 0;
    }
}
