namespace ThunderScreen.Logic.Audio;

/// <summary>
/// 4-point, 3rd-order Hermite resampler for interleaved f32 stereo.
///
/// The last four input frames are kept between calls, so interpolation continues seamlessly
/// across block boundaries. Output is interpolated between the two middle frames of that window
/// at the fractional phase <c>t</c>.
/// </summary>
public sealed class HermiteResampler
{
    // Last 4 input frames × stereo, interleaved.
    readonly float[] _history = new float[4 * AudioConstants.Channels];
    /// <summary>
    /// The fractional read position, in [0, 1) after each output frame, between window frames 1 and
    /// 2.
    /// </summary>
    double _phase;

    /// <summary>
    /// How many input frames <see cref="Process"/> will consume for the given number of output frames and step.
    /// </summary>
    public int InputFramesNeeded(int outputFrames, double step) => (int)Math.Floor(_phase + (outputFrames * step));

    /// <summary>
    /// Produces <c>outputFrames</c> interleaved stereo frames; once <c>input</c> runs out, zeros are fed in.
    /// Returns the number of frames consumed from the input.
    /// </summary>
    public int Process(
        ReadOnlySpan<float> input, Span<float> output, int outputFrames, double step)
    {
        var inputFrames = input.Length / AudioConstants.Channels;
        var consumed = 0;
        var window = _history;

        for (var frame = 0; frame < outputFrames; frame++)
        {
            // The output is taken before the phase moves on, so the first frame of a call
            // continues where the last call left off.
            var t = (float)_phase;

            output[frame * 2] = Hermite(window[0], window[2], window[4], window[6], t);
            output[(frame * 2) + 1] = Hermite(window[1], window[3], window[5], window[7], t);

            _phase += step;
            // A while loop, because a step above 1 can move past more than one input frame per
            // output frame.
            while (_phase >= 1)
            {
                _phase -= 1;
                float left = 0;
                float right = 0;
                // Past the end of the input, zeros are shifted in, so an underrun decays to
                // silence instead of repeating old frames.
                if (consumed < inputFrames)
                {
                    left = input[consumed * 2];
                    right = input[(consumed * 2) + 1];
                }

                consumed++;

                window[0] = window[2];
                window[1] = window[3];
                window[2] = window[4];
                window[3] = window[5];
                window[4] = window[6];
                window[5] = window[7];
                window[6] = left;
                window[7] = right;
            }
        }

        // Counts the zero frames that were fed in only as consumed phase, not as frames taken from
        // the input.
        return Math.Min(consumed, inputFrames);
    }

    /// <summary>
    /// Clears the history after a discontinuity, so nothing is interpolated from old frames.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_history);
        _phase = 0;
    }

    // 4-point, 3rd-order Hermite interpolation between x0 and x1 at t in [0, 1).
    static float Hermite(float xm1, float x0, float x1, float x2, float t)
    {
        var c = (x1 - xm1) * 0.5f;
        var v = x0 - x1;
        var w = c + v;
        var a = w + v + (x2 - x0) * 0.5f;
        var bNeg = w + a;

        // With t = 0 this gives x0 exactly, so a phase of zero reproduces the input sample.
        return (((a * t) - bNeg) * t + c) * t + x0;
    }
}
