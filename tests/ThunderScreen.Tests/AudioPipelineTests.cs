/*
 * Exercises the audio path from ring buffer to output: an AudioRenderProcessor reads a
 * single-producer ring, primes with silence, plays, counts underruns and hard-resyncs. The
 * remaining tests cover the parameter math, the DSP chain and its limiter, sample-format
 * conversion, level metering and the Hermite resampler. The traces use 48 kHz stereo with
 * interleaved left/right floats, so each frame count doubles into a sample count.
 */
using ThunderScreen.Logic.Audio;

namespace ThunderScreen.Tests;

public class AudioPipelineTests
{
    private const int Rate = 48000;
    private const int Frames = 480; // 10 ms cycles

    private static (SpscRingBuffer Ring, AudioRenderProcessor Processor) CreatePipeline()
    {
        var ring = new SpscRingBuffer(Rate); // one second of stereo is plenty
        var parameters = new AudioParameters { Volume = 1f }; // Normal profile: 20 ms target
        return (ring, new AudioRenderProcessor(ring, Rate, Rate, Frames, parameters, new DriftController()));
    }

    /// <summary>
    /// Asserting that the whole write landed makes an overflow fail here instead of skewing the
    /// level checks that follow.
    /// </summary>
    private static void Fill(SpscRingBuffer ring, int frames, float value = 0.5f)
        => Assert.Equal(frames * 2, ring.Write(Enumerable.Repeat(value, frames * 2).ToArray()));

    [Fact]
    public void Render_PrimesWithSilenceUntilTheTargetLevelThenPlays()
    {
        var (ring, processor) = CreatePipeline();
        var output = new float[Frames * 2];
        // 480 frames is 10 ms at 48 kHz, half the 20 ms target, so the first render must output
        // silence and leave all 960 samples in the ring.
        Fill(ring, 480);

        processor.Render(output, Frames);

        Assert.True(processor.IsPriming);
        Assert.All(output, s => Assert.Equal(0f, s));
        Assert.Equal(960, ring.AvailableToRead);
        Assert.Equal(10, processor.LevelMs, 3);

        // A second 10 ms brings the level to 20 ms, and priming ends within this same render.
        Fill(ring, 480);
        processor.Render(output, Frames);

        Assert.False(processor.IsPriming);
        Assert.Equal(20, processor.TargetMs);
        Assert.Equal(0.5f, output[^2], 3);
        Assert.Equal(0.5f, output[^1], 3);
        // 1920 samples minus one 960-sample cycle leaves 960; the range allows the read to differ
        // slightly from exactly 480 frames.
        Assert.InRange(ring.AvailableToRead, 900, 1000);
        Assert.Equal(0.5f, processor.Meter.Read().PeakLeft, 3);
    }

    [Fact]
    public void Render_CountsAnUnderrunWhenTheRingRunsDryAndPrimesAgain()
    {
        var (ring, processor) = CreatePipeline();
        var output = new float[Frames * 2];
        // 960 frames is exactly the target, so playback starts at once; three 480-frame cycles ask
        // for 1440 frames, more than was written, and the dry ring must count one underrun and
        // return to priming.
        Fill(ring, 960);

        for (var cycle = 0; cycle < 3; cycle++)
        {
            processor.Render(output, Frames);
        }

        Assert.Equal(1, processor.Underruns);
        Assert.True(processor.IsPriming);
        Assert.Equal(0, processor.HardResyncs);
    }

    [Fact]
    public void Render_HardResyncsWhenTheLevelIsFarAboveTarget()
    {
        var (ring, processor) = CreatePipeline();
        var output = new float[Frames * 2];
        Fill(ring, 4800); // 100 ms against a 20 ms target

        // A single render far over target does not resync yet; the resync shows up on the next
        // one.
        processor.Render(output, Frames);
        Assert.Equal(0, processor.HardResyncs);
        processor.Render(output, Frames);

        Assert.Equal(1, processor.HardResyncs);
        Assert.Equal(0, processor.Underruns);
        Assert.InRange(ring.AvailableToRead / 2, 400, 520); // skipped back to 20 ms, then one cycle read
    }

    [Fact]
    public void RingBuffer_WrapsKeepsOrderAndDropsWhatDoesNotFit()
    {
        // Asked for five, the ring behaves as if it holds eight samples: six in and four out leave
        // two, so six of the next seven fit and one counts as overflow.
        var ring = new SpscRingBuffer(5);
        var read = new float[8];

        ring.Write([1, 2, 3, 4, 5, 6]);
        Assert.Equal(4, ring.Read(read.AsSpan(0, 4)));
        Assert.Equal(6, ring.Write([7, 8, 9, 10, 11, 12, 13]));
        Assert.Equal(1, ring.OverflowSamples);
        Assert.Equal(1, ring.Skip(1));

        Assert.Equal(7, ring.Read(read));
        Assert.Equal([6f, 7, 8, 9, 10, 11, 12], read[..7]);
        Assert.Equal(0, ring.Skip(3));
    }

    [Fact]
    public void TargetBufferMs_AddsPositiveOffsetsOnlyAndClampsThem()
    {
        // With the Safe profile the asserts fix a 40 ms base: +30 gives 70, −30 leaves 40 because
        // negative offsets add nothing, and +1000 is clamped to a 300 ms addition.
        var parameters = new AudioParameters { BufferProfile = AudioBufferProfile.Safe };

        parameters.AvOffsetMs = 30;
        Assert.Equal(70, parameters.TargetBufferMs);
        parameters.AvOffsetMs = -30;
        Assert.Equal(40, parameters.TargetBufferMs);
        parameters.AvOffsetMs = 1000;
        Assert.Equal(340, parameters.TargetBufferMs);
        parameters.Muted = true;
        Assert.Equal(0f, parameters.TargetGain);
    }

    [Fact]
    public void DspChain_AppliesGainBalanceAndMonoOnceSettled()
    {
        // Returns the second of two identical two-frame blocks, and a fresh chain per call keeps
        // the cases independent.
        static float[] Settled(float gainDb, float balance, bool mono)
        {
            var chain = new DspChain(Rate);
            float[] block = [];
            for (var i = 0; i < 2; i++) // the first block ramps from unity
            {
                block = [0.1f, 0.05f, 0.1f, 0.05f];
                chain.Process(block, 2, gainDb, balance, mono);
            }

            return block;
        }

        Assert.Equal([0.1f, 0.05f], Settled(0, 0, false)[..2]);
        // 6.0206 dB is a linear factor of 2, so 0.1 becomes 0.2 and 0.05 becomes 0.1.
        Assert.Equal(0.2f, Settled(6.0206f, 0, false)[0], 4);
        Assert.Equal(0.1f, Settled(6.0206f, 0, false)[1], 4);
        var left = Settled(0, -1, false);
        Assert.Equal(0.1f * MathF.Sqrt(2), left[0], 5);
        Assert.Equal(0f, left[1], 5);
        // Mono writes the channel average, (0.1 + 0.05) / 2 = 0.075, to both sides.
        var mono = Settled(0, 0, true);
        Assert.Equal(0.075f, mono[0], 5);
        Assert.Equal(0.075f, mono[1], 5);
    }

    [Fact]
    public void DspChain_LimiterKeepsBoostedPeaksUnderTheCeiling()
    {
        var chain = new DspChain(Rate);
        // A 12 dB boost turns 0.9 into about 3.6, far over the ceiling; every sample must end at
        // or below the ceiling as linear gain, with 1e-6 slack for rounding.
        var block = Enumerable.Repeat(0.9f, 2 * 64).ToArray();

        chain.Process(block, 64, 12, 0, false);

        Assert.All(block, s => Assert.True(s <= MathF.Pow(10, DspChain.CeilingDb / 20) + 1e-6f));
        Assert.True(chain.LimiterGain < 1f);
    }

    [Fact]
    public void SampleConverter_ReadsPcm16Pcm24AndFloatToStereo()
    {
        var stereo = new float[4];

        // Arguments are bytes, frame count, format, channel count and destination; the two mono
        // 16-bit frames, 0x4000 and 0x8000 little-endian, decode to half scale and full negative
        // and are copied to both sides.
        Assert.True(SampleConverter.ToStereoFloat([0x00, 0x40, 0x00, 0x80], 2, AudioSampleFormat.Pcm16, 1, stereo));
        Assert.Equal([0.5f, 0.5f, -1f, -1f], stereo);

        // One 24-bit frame of three channels: 0xC00000 and 0x400000 become −0.5 and 0.5, and the
        // third channel is dropped.
        Assert.True(SampleConverter.ToStereoFloat([0x00, 0x00, 0xC0, 0x00, 0x00, 0x40, 0xFF, 0xFF, 0xFF], 1, AudioSampleFormat.Pcm24, 3, stereo));
        Assert.Equal([-0.5f, 0.5f], stereo[..2]);

        var floats = new byte[8];
        BitConverter.TryWriteBytes(floats.AsSpan(0, 4), 0.25f);
        BitConverter.TryWriteBytes(floats.AsSpan(4, 4), -0.75f);
        Assert.True(SampleConverter.ToStereoFloat(floats, 1, AudioSampleFormat.Float32, 2, stereo));
        Assert.Equal([0.25f, -0.75f], stereo[..2]);

        Assert.False(SampleConverter.ToStereoFloat(floats, 1, AudioSampleFormat.Unsupported, 2, stereo));
        Assert.False(SampleConverter.ToStereoFloat(floats, 1, AudioSampleFormat.Pcm16, 0, stereo));
    }

    [Fact]
    public void SampleConverter_WritesStereoFloatBackClampedAveragedAndPadded()
    {
        float[] source = [1.5f, -1f, 0.5f, 0f];

        var pcm16 = new byte[2 * 3 * 2];
        // 1.5 clamps to 32767, −1 maps to −32767, 0.5 to 16384, and the third output channel is
        // padded with zero.
        Assert.True(SampleConverter.FromStereoFloat(source, 2, AudioSampleFormat.Pcm16, 3, pcm16));
        Assert.Equal([32767, -32767, 0, 16384, 0, 0], Enumerable.Range(0, 6).Select(i => (int)BitConverter.ToInt16(pcm16, i * 2)));

        var mono24 = new byte[3 * 2];
        // Averaging happens before clamping: (1.5 − 1) / 2 and (0.5 + 0) / 2 both give 0.25,
        // written as 0x200000.
        Assert.True(SampleConverter.FromStereoFloat(source, 2, AudioSampleFormat.Pcm24, 1, mono24));
        Assert.Equal(new byte[] { 0x00, 0x00, 0x20, 0x00, 0x00, 0x20 }, mono24);

        var back = new float[4];
        Assert.True(SampleConverter.ToStereoFloat(pcm16, 2, AudioSampleFormat.Pcm16, 3, back));
        Assert.Equal(-1f, back[1], 4);
        Assert.Equal(0.5f, back[2], 4);
    }

    [Fact]
    public void LevelMeter_ReportsPeakAndRmsPerChannelAndResetsToSilence()
    {
        var meter = new LevelMeter();

        // The 2 is a frame count, so the trailing 0.9 frame is ignored; left peak and RMS are both
        // 0.5, right both 0.25.
        meter.Process([0.5f, -0.25f, -0.5f, 0.25f, 0.9f, 0f], 2);

        var levels = meter.Read();
        Assert.Equal(new AudioLevels(0.5f, 0.25f, 0.5f, 0.25f), levels);
        // ToMeter maps 0.5 to about 0.9, clamps 2 to 1 and floors 0.0005 to 0.
        Assert.Equal(0.9, AudioLevels.ToMeter(levels.PeakLeft), 2);
        Assert.Equal(1, AudioLevels.ToMeter(2f));
        Assert.Equal(0, AudioLevels.ToMeter(0.0005f));

        meter.Reset();
        Assert.Equal(default, meter.Read());
    }

    [Fact]
    public void HermiteResampler_48kTo44k1_Consumes480FramesFor441()
    {
        var resampler = new HermiteResampler();
        // 48000/44100 ≈ 1.0884 input frames per output frame, so 441 outputs take 480 inputs;
        // constant input must pass through unchanged.
        const double step = 48000.0 / 44100.0;
        var input = Enumerable.Repeat(0.25f, 480 * 2).ToArray();
        var output = new float[441 * 2];

        Assert.Equal(480, resampler.InputFramesNeeded(441, step));
        Assert.Equal(480, resampler.Process(input, output, 441, step));
        Assert.Equal(0.25f, output[^1], 4);
        Assert.Equal(0, resampler.InputFramesNeeded(0, step));
    }
}
