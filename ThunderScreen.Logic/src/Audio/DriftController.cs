namespace ThunderScreen.Logic.Audio;

/// <summary>
/// Estimates the drift between the source clock and the output device clock from the buffer fill level
/// and returns a rate correction in ppm.
///
/// A PI controller on the smoothed (EMA) buffer level, with a clamped integrator
/// so it cannot wind up.
/// </summary>
public sealed class DriftController
{
    public const double DefaultKp = 100;
    public const double DefaultKi = 1;
    public const double DefaultAlpha = 0.01;
    public const double DefaultMaxPpm = 2000;
    public const double DefaultHardResyncMs = 50;

    /// <summary>
    /// Defaults are the public Default constants.
    /// </summary>
    public DriftController(
        double kp = DefaultKp, double ki = DefaultKi,
        double alpha = DefaultAlpha, double maxPpm = DefaultMaxPpm, double hardResyncMs = DefaultHardResyncMs)
    {
        _kp = kp;
        _ki = ki;
        _alpha = alpha;
        _maxPpm = maxPpm;
        HardResyncMs = hardResyncMs;
    }

    readonly double _kp;
    readonly double _ki;
    readonly double _alpha;
    readonly double _maxPpm;
    double _integral;
    bool _initialized;

    /// <summary> The target fill level of the ring buffer in milliseconds of the input clock. </summary>
    public double TargetMs { get; set; } = 20;

    /// <summary> Deviation from the target beyond which a hard resync is done. </summary>
    public double HardResyncMs { get; }

    /// <summary>
    /// Smoothed (EMA) buffer level in milliseconds.
    /// </summary>
    public double SmoothedLevelMs { get; private set; }

    /// <summary>
    /// Last correction in ppm, within ±max ppm.
    /// </summary>
    public double AdjustmentPpm { get; private set; }

    /// <summary>
    /// One tick: the current buffer level (ms) → correction in ppm. A positive value means
    /// the consumer should read from the buffer faster.
    /// </summary>
    public double Update(double levelMs, double dtSeconds)
    {
        // The first update starts the EMA at the current level instead of at 0, which would look
        // like a large error.
        if (!_initialized)
        {
            Reset(levelMs);
        }

        // With an alpha of 0.01 the EMA closes about 1% of the gap per tick, so it takes about 100
        // ticks to settle.
        SmoothedLevelMs += _alpha * (levelMs - SmoothedLevelMs);
        // Positive error means the buffer is above the target, so a positive ppm tells the
        // consumer to read faster.
        var error = SmoothedLevelMs - TargetMs;

        // Clamp the integrator so that its contribution alone cannot exceed ±max_ppm.
        var limit = _ki > 0 ? _maxPpm / _ki : 0;
        _integral = Math.Clamp(_integral + (error * dtSeconds), -limit, limit);
        AdjustmentPpm = Math.Clamp((_kp * error) + (_ki * _integral), -_maxPpm, _maxPpm);
        return AdjustmentPpm;
    }

    /// <summary>
    /// The buffer exceeds the target by more than the hard resync threshold.
    /// </summary>
    public bool NeedsHardResync(double levelMs) => levelMs - TargetMs > HardResyncMs;

    /// <summary>
    /// The buffer was just brought to a new level: restart the level filter; the integral is kept.
    /// </summary>
    public void Reset(double levelMs)
    {
        // The integral and AdjustmentPpm are kept, so the correction for steady drift survives a
        // jump.
        SmoothedLevelMs = levelMs;
        _initialized = true;
    }

    /// <summary>
    /// Full reset: integral, correction and level filter.
    /// </summary>
    public void ResetAll()
    {
        _integral = 0;
        AdjustmentPpm = 0;
        // Clearing the initialized flag makes the next Update start the filter from the level it
        // is given.
        _initialized = false;
    }
}
