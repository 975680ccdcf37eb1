namespace ThunderScreen.Logic.Audio;

/// <summary>
/// Fixed shape of the pass-through pipeline: every stage between <see cref="SampleConverter"/>'s
/// input and output works on interleaved stereo float.
/// </summary>
public static class AudioConstants
{
    /// <summary>Interleaved channels per frame (stereo).</summary>
    public const int Channels = 2;
}
