namespace ThunderScreen.Logic.Audio;

/// <summary>
/// Applies the output gain in the audio thread with a short linear ramp,
/// so volume changes and mute don't click.
///
/// The volume slider 0..1 maps to gain cubically.
/// </summary>
public sealed class GainRamp
{
    public const double RampMilliseconds = 5;

    readonly int _rampFrames;
    float _current;

    public GainRamp(int sampleRate)
    {
        // For example, 48 kHz gives 240 frames; at least one frame, so the increment below never
        // divides by zero.
        _rampFrames = Math.Max(1, (int)(sampleRate * RampMilliseconds / 1000));
    }

    /// <summary>
    /// The gain that is in effect now is that of the last frame of the previous cycle.
    /// </summary>
    public float CurrentGain => _current;

    public static float VolumeToGain(float volume)
    {
        var value = Math.Clamp(volume, 0f, 1f);
        return value * value * value;
    }

    /// <summary>
    /// In-place f32 stereo buffer <c>[L0, R0, L1, R1, …]</c>.
    /// </summary>
    public void Apply(Span<float> stereo, int frames, float targetGain)
    {
        var from = _current;
        var ramped = Math.Min(frames, _rampFrames);
        // A steady gain of 1 leaves the buffer untouched; any other steady gain scales every
        // sample.
        if (from == targetGain)
        {
            if (targetGain != 1f)
            {
                for (var i = 0; i < frames * AudioConstants.Channels; i++)
                {
                    stereo[i] *= targetGain;
                }
            }

            return;
        }

        // When the cycle is shorter than the ramp, the ramp is cut short and the next cycle starts
        // from the target, so the last step is a jump.
        var increment = (targetGain - from) / ramped;
        for (var i = 0; i < frames; i++)
        {
            // Gains run from just past the start up to the target itself at frame ramped - 1.
            var gain = i < ramped ? from + (increment * (i + 1)) : targetGain;
            stereo[i * 2] *= gain;
            stereo[(i * 2) + 1] *= gain;
        }

        // Setting the target as current, not the last gain applied, is what makes a cut-short ramp
        // end in a jump.
        _current = targetGain;
    }
}
