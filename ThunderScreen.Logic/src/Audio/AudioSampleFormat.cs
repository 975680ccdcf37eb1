/*
 * Lists audio sample formats, with Unsupported as the zero default value.
 */
namespace ThunderScreen.Logic.Audio;

public enum AudioSampleFormat
{
    Unsupported,
    Float32,
    Pcm16,
    Pcm24,
    Pcm32
}
