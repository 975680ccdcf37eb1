using ThunderScreen.Logic.Errors;

namespace ThunderScreen.Logic.Recovery;

/// <summary>What a failure means for how the next run should behave.</summary>
/// <remarks>
/// Distinct from <see cref="DeviceErrorCategory"/>, which says what the error <i>was</i>:
/// this says what to <i>do</i> about it.
/// </remarks>
public enum PipelineFailure
{
    /// <summary>The device or renderer failed, unclassified — decided from the HRESULT.</summary>
    DeviceLost,

    /// <summary>The source format changed mid-stream: restart the pipeline.</summary>
    FormatChanged,

    /// <summary>The graphics adapter changed: recreate the GPU resources.</summary>
    AdapterChanged,
}

/// <summary>
/// Fail is the first member and so the default value.
/// </summary>
public enum RecoveryAction
{
    Fail,
    WaitForDevice,
    RestartPipeline,
    RecreateGpu
}

/// <summary>
/// The failure-to-next-run decision, as a pure function of failure, HRESULT, restart budget and
/// time.
/// </summary>
/// <remarks>
/// Pure by design: the policy is where a wrong answer costs most — retrying forever wedges a
/// broadcast machine, giving up when a retry would have worked leaves video dead — and it is
/// table-testable with no Win32 in sight.
/// </remarks>
public static class RecoveryPolicy
{
    /// <summary>What the next action should be.</summary>
    /// <param name="failure">What failed, as the caller's state machine observed it.</param>
    /// <param name="hresult">The failing HRESULT, for device failures.</param>
    /// <param name="budget">The restart budget; <see cref="RecoveryAction.Fail"/> comes back when it is spent.</param>
    /// <param name="now">Monotonic now, for the budget's window.</param>
    public static RecoveryAction Decide(PipelineFailure failure, int hresult, RestartBudget budget, TimeSpan now)
    {
        // A null budget throws up front, even for failures that would not consume from it.
        ArgumentNullException.ThrowIfNull(budget);

        switch (failure)
        {
            // Known causes: restart, as long as the budget allows.
            case PipelineFailure.FormatChanged:
                // Known restart causes spend one unit of the budget; once it is spent within the
                // window, the answer becomes Fail.
                return budget.TryConsume(now) ? RecoveryAction.RestartPipeline : RecoveryAction.Fail;
            case PipelineFailure.AdapterChanged:
                return budget.TryConsume(now) ? RecoveryAction.RecreateGpu : RecoveryAction.Fail;
        }

        // Every other failure is classified by its HRESULT as a streaming video-capture error; any
        // category not handled here fails outright.
        return HResultMapper.Classify(hresult, DeviceKind.VideoCapture, DeviceOperation.Streaming) switch
        {
            // Disconnected/replugged: the device can return at any time, so wait for it without
            // spending the budget.
            DeviceErrorCategory.Lost => RecoveryAction.WaitForDevice,
            DeviceErrorCategory.GpuDeviceLost
                => budget.TryConsume(now) ? RecoveryAction.RecreateGpu : RecoveryAction.Fail,
            _ => RecoveryAction.Fail,
        };
    }
}

/// <summary>A rolling cap on restarts: at most N within a window.</summary>
/// <remarks>
/// Restarts are bounded by a ceiling and a clock, so a device flapping every few seconds cannot
/// keep restarting forever.
/// </remarks>
public sealed class RestartBudget
{
    /// <summary>
    /// Timestamps of granted restarts, oldest first, so expiry only ever needs to check the head of
    /// the queue.
    /// </summary>
    private readonly Queue<TimeSpan> _restarts = new();

    /// <summary>Initializes a budget allowing <paramref name="maxRestarts"/> within any <paramref name="window"/>.</summary>
    public RestartBudget(int maxRestarts, TimeSpan window)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRestarts);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);

        MaxRestarts = maxRestarts;
        Window = window;
    }

    /// <summary>Restarts allowed within one window.</summary>
    public int MaxRestarts { get; }

    /// <summary>The rolling window the count applies to.</summary>
    public TimeSpan Window { get; }

    /// <summary>Restarts currently counted, after expiry at the last <see cref="TryConsume"/>.</summary>
    public int Used => _restarts.Count;

    /// <summary>
    /// Consumes one restart at monotonic time <paramref name="now"/> — <c>false</c> when the
    /// budget is spent and the caller must fail instead of starting again.
    /// </summary>
    /// <remarks>
    /// <paramref name="now"/> must be monotonic: a clock jumping forward would age restarts out of
    /// the window early and let a flapping device restart too often.
    /// </remarks>
    public bool TryConsume(TimeSpan now)
    {
        // A restart expires once exactly one full window has passed. Example: with a window of 60
        // s, a restart at 10 s no longer counts at 70 s.
        while (_restarts.Count > 0 && now - _restarts.Peek() >= Window)
            _restarts.Dequeue();

        // A refused attempt is not enqueued, so repeated refusals do not push back the moment the
        // budget frees up.
        if (_restarts.Count >= MaxRestarts)
            return false;

        _restarts.Enqueue(now);
        return true;
    }

    /// <summary>Forgets every restart — at stream stop, so a later failure starts from a full budget.</summary>
    public void Reset()
    {
        _restarts.Clear();
    }
}
