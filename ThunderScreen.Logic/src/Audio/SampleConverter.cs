using System.Buffers.Binary;


namespace ThunderScreen.Logic.Audio;

/// <summary>
/// Conversion from the source's sample format to stereo f32 (and back).
/// Any number of channels is mapped to stereo: mono is duplicated, everything above is reduced to the first two.
/// </summary>
public static class SampleConverter
{
    /// <summary>
    /// Sample size in bytes; 0, if the format is not supported.
    /// </summary>
    public static int BytesPerSample(AudioSampleFormat format) => format switch
    {
        AudioSampleFormat.Float32 or AudioSampleFormat.Pcm32 => sizeof(float),
        AudioSampleFormat.Pcm24 => 3,
        AudioSampleFormat.Pcm16 => sizeof(short),
        _ => 0,
    };

    /// <summary>
    /// <c>source</c> — <c>frames</c> frames of <c>channels</c> interleaved little-endian samples; <c>destination</c> — interleaved stereo f32 frames.
    /// </summary>
    /// <returns>
    /// <c>false</c> if the format or channel count is not supported; nothing is written then.
    /// </returns>
    public static bool ToStereoFloat(
        ReadOnlySpan<byte> source, int frames, AudioSampleFormat format, int channels, Span<float> destination)
    {
        var bytesPerSample = BytesPerSample(format);
        // Only two channels are read out of each frame; the rest are stepped over by the frame
        // size.
        if (bytesPerSample == 0 || channels < 1)
        {
            return false;
        }

        var frameSize = bytesPerSample * channels;
        for (var frame = 0; frame < frames; frame++)
        {
            // Slice throws when the source is shorter than frames × frameSize; by then earlier
            // frames are already written.
            var frameBytes = source.Slice(frame * frameSize, frameSize);
            var left = Read(frameBytes, format);
            // With mono input both outputs get the same sample.
            var right = channels > 1 ? Read(frameBytes[bytesPerSample..], format) : left;
            destination[frame * 2] = left;
            destination[(frame * 2) + 1] = right;
        }

        return true;
    }

    /// <summary>
    /// <c>source</c> — interleaved stereo f32 frames; <c>destination</c> — <c>frames</c> frames of <c>channels</c> samples.
    /// The first <c>frames * frameSize</c> bytes are overwritten; channels beyond the second are left silent,
    /// mono gets the average of both channels. Values are clamped to [-1, 1] for the integer formats.
    /// </summary>
    /// <returns>
    /// <c>false</c> if the format or channel count is not supported; nothing is written then.
    /// </returns>
    public static bool FromStereoFloat(
        ReadOnlySpan<float> source, int frames, AudioSampleFormat format, int channels, Span<byte> destination)
    {
        var bytesPerSample = BytesPerSample(format);
        if (bytesPerSample == 0 || channels < 1)
        {
            return false;
        }

        // Clear the whole range first so that extra channels are silent.
        var frameSize = bytesPerSample * channels;
        // Only the first frames × frameSize bytes are cleared, and bytes past them are left as
        // they are.
        destination[..(frames * frameSize)].Clear();

        for (var i = 0; i < frames; i++)
        {
            var frameBytes = destination.Slice(i * frameSize, frameSize);
            var left = source[i * 2];
            var right = source[(i * 2) + 1];
            if (channels == 1)
            {
                // Averaging the two channels keeps a full-scale mono signal at full scale, without
                // clipping.
                Write(frameBytes, format, 0.5f * (left + right));
            }
            else
            {
                Write(frameBytes, format, left);
                Write(frameBytes[bytesPerSample..], format, right);
            }
        }

        return true;
    }

    // Float32 — raw little-endian; the integer formats are signed little-endian and are normalized
    // by 2^(bits-1), so the most negative value maps to exactly -1.
    static float Read(ReadOnlySpan<byte> s, AudioSampleFormat format) => format switch
    {
        AudioSampleFormat.Float32 => BinaryPrimitives.ReadSingleLittleEndian(s),

        AudioSampleFormat.Pcm16 => BinaryPrimitives.ReadInt16LittleEndian(s) / (float)(short.MaxValue + 1),

        // Three bytes; the top byte is sign-extended through sbyte.
        AudioSampleFormat.Pcm24 => (s[0] | s[1] << 8 | (sbyte)s[2] << 16) / 8_388_608f,

        AudioSampleFormat.Pcm32 => BinaryPrimitives.ReadInt32LittleEndian(s) / (float)(int.MaxValue + 1L),
        _ => 0,
    };

    // Integer formats are clamped to [-1, 1] and scaled by the positive maximum, so +1 never overflows.
    static void Write(Span<byte> d, AudioSampleFormat format, float value)
    {
        switch (format)
        {
            case AudioSampleFormat.Float32:
                BinaryPrimitives.WriteSingleLittleEndian(d, value);
                break;
            case AudioSampleFormat.Pcm16:
                // Scaling by the positive maximum makes -1 write -32767, so -32768 is never
                // produced.
                BinaryPrimitives.WriteInt16LittleEndian(d, (short)Math.Round(Math.Clamp(value, -1, 1) * short.MaxValue));
                break;
            case AudioSampleFormat.Pcm24:
                {
                    // The sample is shifted arithmetically, so bytes 0..2 hold its
                    // two's-complement low 24 bits.
                    var sample = (int)Math.Round(Math.Clamp(value, -1, 1) * 8_388_607);
                    d[0] = (byte)sample;
                    d[1] = (byte)(sample >> 8);
                    d[2] = (byte)(sample >> 16);
                    break;
                }
            case AudioSampleFormat.Pcm32:
                BinaryPrimitives.WriteInt32LittleEndian(
                    d, (int)Math.Round(Math.Clamp((double)value, -1, 1) * int.MaxValue));
                break;
        }
    }
}
