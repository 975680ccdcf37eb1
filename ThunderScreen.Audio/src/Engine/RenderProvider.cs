using System.Runtime.InteropServices;
using NAudio.Wave;
using ThunderScreen.Logic.Audio;

namespace ThunderScreen.Audio.Engine;

/// <summary>
/// What the WASAPI player pulls on its render thread: each read is one or more cycles of the
/// <see cref="AudioRenderProcessor"/>, the ring's single consumer, in the endpoint's mix format.
/// </summary>
internal sealed class RenderProvider : IWaveProvider
{
    private readonly AudioRenderProcessor _processor;
    private readonly AudioSampleFormat _sampleFormat;
    private readonly int _maxFrames;
    /// <summary>
    /// Null when the endpoint takes stereo float, which the processor then writes in place.
    /// </summary>
    private readonly float[]? _scratch;

    public RenderProvider(AudioRenderProcessor processor, WaveFormat format, AudioSampleFormat sampleFormat, int maxFrames)
    {
        _processor = processor;
        WaveFormat = format;
        _sampleFormat = sampleFormat;
        _maxFrames = maxFrames;
        if (sampleFormat != AudioSampleFormat.Float32 || format.Channels != AudioConstants.Channels)
        {
            _scratch = new float[maxFrames * AudioConstants.Channels];
        }
    }

    public WaveFormat WaveFormat { get; }

    public int Read(Span<byte> buffer)
    {
        int blockAlign = WaveFormat.BlockAlign;
        int frames = buffer.Length / blockAlign;
        // The processor was sized for maxFrames per cycle, and WASAPI may ask for a whole
        // buffer, so larger requests are split.
        for (int done = 0; done < frames;)
        {
            int chunk = Math.Min(frames - done, _maxFrames);
            Span<byte> destination = buffer.Slice(done * blockAlign, chunk * blockAlign);
            if (_scratch is null)
            {
                _processor.Render(MemoryMarshal.Cast<byte, float>(destination), chunk);
            }
            else
            {
                _processor.Render(_scratch, chunk);
                SampleConverter.FromStereoFloat(_scratch, chunk, _sampleFormat, WaveFormat.Channels, destination);
            }

            done += chunk;
        }

        // Always the whole request (silence while priming): a read of 0 would end playback.
        return frames * blockAlign;
    }
}
