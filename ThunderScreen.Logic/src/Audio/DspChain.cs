namespace ThunderScreen.Logic.Audio;

/// <summary>
/// DSP processing chain: gain → balance → mono → limiter.
///
/// Gain and balance are interpolated linearly across the cycle from the previous values, so changes don't click.
/// The whole chain is skipped when it would leave the signal unchanged.
///
/// Limiter after gain: gain can exceed 1, and it is the limiter that prevents the mix from clipping.
/// No look-ahead: peaks above
/// <see cref="Ceiling"/> are attenuated instantly; the limiter gain recovers with the time constant
/// <see cref="ReleaseMilliseconds"/>.
/// </summary>
public sealed class DspChain
{
    /// <summary>
    /// Final ceiling −1 dBFS.
    /// </summary>
    public const float CeilingDb = -1f;

    public const double ReleaseMilliseconds = 50;

    /// <summary>
    /// For -1 dB this is about 0.891.
    /// </summary>
    static readonly float Ceiling = MathF.Pow(10f, CeilingDb / 20f);
    readonly float _releaseCoefficient;

    float _gain = 1f;
    float _left = 1f;
    float _right = 1f;
    /// <summary>
    /// The limiter state carries over between cycles, so its release goes on across block
    /// boundaries.
    /// </summary>
    float _limiterGain = 1f;

    public DspChain(int sampleRate)
    {
        // Per-sample coefficient of an exponential release with the time constant ReleaseMilliseconds.
        _releaseCoefficient = (float)(1 - Math.Exp(-1 / (ReleaseMilliseconds / 1000 * sampleRate)));
    }

    /// <summary>
    /// The limiter's current factor; 1 unless a peak above its ceiling has been reached.
    /// </summary>
    public float LimiterGain => _limiterGain;

    /// <summary>
    /// dB → linear gain, 0 dB = 1.
    /// </summary>
    public static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);

    /// <summary>
    /// Left/right channel gains for balance with constant power: both are 1 at the center,
    /// at either extreme one channel gets √2 and the other nothing. Returns (left, right).
    /// </summary>
    public static (float Left, float Right) BalanceGains(float balance)
    {
        // The balance range -1..1 maps to an angle of 0..π/2; the centre, π/4, gives √2·cos =
        // √2·sin = 1.
        var angle = (Math.Clamp(balance, -1f, 1f) + 1f) * MathF.PI / 4f;
        return (MathF.Sqrt(2f) * MathF.Cos(angle), MathF.Sqrt(2f) * MathF.Sin(angle));
    }

    /// <summary>
    /// In-place DSP for f32 stereo <c>[L0, R0, L1, R1, …]</c>. <c>gainDb</c> is clamped to [0, 12].
    /// </summary>
    public void Process(Span<float> stereo, int frames, float gainDb, float balance, bool mono)
    {
        var gain = DbToLinear(Math.Clamp(gainDb, 0, 12));
        var (targetLeft, targetRight) = BalanceGains(balance);
        // The limiter runs while gain or balance could push above unity, and also until a previous
        // reduction has recovered.
        var limitsPeaks = gainDb > 0.01f || MathF.Abs(balance) > 0.001f || _limiterGain < 0.9999f;
        // The unity path is skipped only when nothing changes the samples, including an
        // interpolation that is still pending.
        if (limitsPeaks || mono || _gain != 1f || gain != 1f || _left != targetLeft || _right != targetRight)
        {
            // Zero frames give zero steps, and the targets are still stored below.
            var step = frames > 0 ? 1f / frames : 0f;
            var gainStep = (gain - _gain) * step;
            var leftStep = (targetLeft - _left) * step;
            var rightStep = (targetRight - _right) * step;
            var frameGain = _gain;
            var frameLeft = _left;
            var frameRight = _right;
            for (var i = 0; i < frames; i++)
            {
                // Incrementing before use means the last frame lands exactly on the target and the
                // first frame has already moved one step.
                frameGain += gainStep;
                frameLeft += leftStep;
                frameRight += rightStep;
                var left = stereo[i * 2] * frameGain * frameLeft;
                var right = stereo[(i * 2) + 1] * frameGain * frameRight;
                if (mono)
                {
                    // Mono is taken after the balance gains, so with mono on, balance changes
                    // loudness but not position.
                    left = right = 0.5f * (left + right);
                }

                if (limitsPeaks)
                {
                    var peak = MathF.Max(MathF.Abs(left), MathF.Abs(right));
                    if (peak * _limiterGain > Ceiling)
                    {
                        // An instant attack: this frame's peak lands exactly on the ceiling.
                        _limiterGain = Ceiling / peak;
                    }
                    else
                    {
                        _limiterGain += (1f - _limiterGain) * _releaseCoefficient;
                        // After a release step a peak can go over the ceiling again, so it is
                        // checked a second time.
                        if (peak * _limiterGain > Ceiling)
                        {
                            _limiterGain = Ceiling / peak;
                        }
                    }

                    left *= _limiterGain;
                    right *= _limiterGain;
                }

                stereo[i * 2] = left;
                stereo[(i * 2) + 1] = right;
            }

            _gain = gain;
            _left = targetLeft;
            _right = targetRight;
        }
    }
}
