using NAudio.CoreAudioApi;
using NAudio.Wave;
using Serilog;
using ThunderScreen.Audio.Devices;
using ThunderScreen.Logic.Audio;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Stats;

namespace ThunderScreen.Audio.Engine;

/// <summary>
/// One capture endpoint feeding one render endpoint, both in shared mode and their mix formats:
/// the capture thread converts each packet to stereo float into the ring, and the player's render
/// thread drains it through <see cref="RenderProvider"/>. Built whole and disposed whole; the
/// engine never restarts one in place.
/// </summary>
internal sealed class AudioPipeline : IDisposable
{
    private const int CaptureBufferMs = 50;
    private const int OutputLatencyMs = 30;
    /// <summary>
    /// The largest profile plus the largest positive A/V offset (AudioParameters clamps it to 300
    /// ms) plus the hard-resync margin plus one capture packet, so no target the UI can set
    /// overflows the ring.
    /// </summary>
    private const int RingMs = (int)AudioBufferProfile.Safe + 300 + (int)DriftController.DefaultHardResyncMs + CaptureBufferMs;

    private static readonly ILogger Logger = Log.ForContext<AudioPipeline>();

    private readonly Action<DeviceException> _failed;
    private MMDevice? _captureDevice;
    private MMDevice? _renderDevice;
    private WasapiRecorder? _recorder;
    private WasapiPlayer? _player;
    // Set by Start before either stream runs; Open hands out only pipelines that started.
    private SpscRingBuffer _ring = null!;
    private WaveFormat _captureFormat = null!;
    private AudioSampleFormat _captureSampleFormat;
    /// <summary>
    /// Written by the capture thread only; grown there if a packet is ever larger than the buffer.
    /// </summary>
    private float[] _captureScratch = [];
    private long _discontinuities;

    private AudioPipeline(string inputName, Action<DeviceException> failed)
    {
        InputName = inputName;
        _failed = failed;
    }

    public string InputName { get; }

    /// <summary>The output's own name, which is the system default's when none was chosen.</summary>
    public string OutputName { get; private set; } = "—";

    public AudioRenderProcessor Processor { get; private set; } = null!;

    /// <summary>
    /// Opens and starts both endpoints; <paramref name="output"/> null plays on the system default.
    /// <paramref name="failed"/> is called from an audio thread when either side stops with an
    /// error. Throws a <see cref="DeviceException"/> for the side that failed to open.
    /// </summary>
    public static AudioPipeline Open(AudioDeviceInfo input, AudioDeviceInfo? output, AudioParameters parameters, Action<DeviceException> failed)
    {
        AudioPipeline pipeline = new(input.Name, failed);
        try
        {
            pipeline.Start(input, output, parameters);
            return pipeline;
        }
        catch
        {
            pipeline.Dispose();
            throw;
        }
    }

    public AudioPipelineStats ReadStats() => new()
    {
        Input = InputName,
        Output = OutputName,
        InputSampleRate = Processor.InputSampleRate,
        OutputSampleRate = Processor.OutputSampleRate,
        BufferLevelMs = Processor.LevelMs,
        BufferTargetMs = Processor.TargetMs,
        DriftPpm = Processor.DriftPpm,
        Underruns = Processor.Underruns,
        OverflowSamples = _ring.OverflowSamples,
        HardResyncs = Processor.HardResyncs,
        Discontinuities = Interlocked.Read(ref _discontinuities),
    };

    public void Dispose()
    {
        // Capture first, so nothing writes into the ring while the output is stopping.
        Step("capture", () => _recorder?.Dispose());
        Step("output", () => _player?.Dispose());
        Step("capture device", () => _captureDevice?.Dispose());
        Step("render device", () => _renderDevice?.Dispose());
        Processor?.Meter.Reset();
    }

    private void Start(AudioDeviceInfo input, AudioDeviceInfo? output, AudioParameters parameters)
    {
        using MMDeviceEnumerator enumerator = new();

        _captureDevice = Opening(DeviceKind.AudioInput, InputName, () => enumerator.GetDevice(input.Id));
        WaveFormat captureFormat = Opening(DeviceKind.AudioInput, InputName, () => WasapiDeviceEnumerator.ReadMixFormat(_captureDevice));
        _captureSampleFormat = ToSampleFormat(captureFormat, DeviceKind.AudioInput, InputName);
        _captureFormat = captureFormat;

        _renderDevice = Opening(DeviceKind.AudioOutput, output?.Name, () =>
            output is null ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : enumerator.GetDevice(output.Id));
        OutputName = output?.Name ?? Opening(DeviceKind.AudioOutput, null, () => _renderDevice.FriendlyName);
        // The render side is fed in the endpoint's mix format, which shared mode plays unconverted.
        WaveFormat renderFormat = Opening(DeviceKind.AudioOutput, OutputName, () => WasapiDeviceEnumerator.ReadMixFormat(_renderDevice));
        AudioSampleFormat renderSampleFormat = ToSampleFormat(renderFormat, DeviceKind.AudioOutput, OutputName);

        int captureRate = captureFormat.SampleRate;
        SpscRingBuffer ring = new(captureRate * RingMs / 1000 * AudioConstants.Channels);
        _ring = ring;
        int maxOutputFrames = renderFormat.SampleRate * OutputLatencyMs / 1000;
        AudioRenderProcessor processor = new(ring, captureRate, renderFormat.SampleRate, maxOutputFrames, parameters, new DriftController());
        Processor = processor;
        _captureScratch = new float[captureRate * CaptureBufferMs / 1000 * AudioConstants.Channels];

        WasapiPlayer player = Opening(DeviceKind.AudioOutput, OutputName, () => new WasapiPlayerBuilder()
            .WithDevice(_renderDevice)
            .WithSharedMode()
            .WithEventSync()
            .WithLatency(OutputLatencyMs)
            .Build());
        _player = player;
        Opening(DeviceKind.AudioOutput, OutputName, () => player.Init(new RenderProvider(processor, renderFormat, renderSampleFormat, maxOutputFrames)));
        player.PlaybackStopped += (_, e) => OnStopped(e, DeviceKind.AudioOutput, OutputName);

        WasapiRecorder recorder = Opening(DeviceKind.AudioInput, InputName, () => new WasapiRecorderBuilder()
            .WithDevice(_captureDevice)
            .WithSharedMode()
            .WithEventSync()
            .WithBufferLength(CaptureBufferMs)
            .WithFormat(captureFormat)
            .Build());
        _recorder = recorder;
        recorder.DataAvailable += OnCaptured;
        recorder.RecordingStopped += (_, e) => OnStopped(e, DeviceKind.AudioInput, InputName);

        // The output starts first and plays silence while priming, so the ring cannot fill past
        // the target before the first render cycle and force a resync.
        Opening(DeviceKind.AudioOutput, OutputName, player.Play);
        Opening(DeviceKind.AudioInput, InputName, recorder.StartRecording);
        Logger.Information("Audio pipeline: {Input} ({InputFormat}) → {Output} ({OutputFormat})", InputName, captureFormat, OutputName, renderFormat);
    }

    /// <summary>
    /// The ring's single producer, on the capture thread.
    /// </summary>
    private void OnCaptured(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if ((flags & AudioClientBufferFlags.DataDiscontinuity) != 0)
        {
            Interlocked.Increment(ref _discontinuities);
        }

        int frames = buffer.Length / _captureFormat.BlockAlign;
        if (_captureScratch.Length < frames * AudioConstants.Channels)
        {
            _captureScratch = new float[frames * AudioConstants.Channels];
        }

        Span<float> samples = _captureScratch.AsSpan(0, frames * AudioConstants.Channels);
        // WASAPI marks packets to be played as silence whatever the buffer holds.
        if ((flags & AudioClientBufferFlags.Silent) != 0)
        {
            samples.Clear();
        }
        else
        {
            // The format was checked when the pipeline opened, so the conversion cannot refuse it.
            SampleConverter.ToStereoFloat(buffer, frames, _captureSampleFormat, _captureFormat.Channels, samples);
        }

        // Overflow is counted by the ring itself.
        _ring.Write(samples);
    }

    /// <summary>
    /// Both streams also stop without an exception when disposed; only a failure is reported.
    /// </summary>
    private void OnStopped(StoppedEventArgs e, DeviceKind kind, string name)
    {
        if (e.Exception is { } error)
        {
            _failed(HResultMapper.ToException(error, kind, DeviceOperation.Streaming, name));
        }
    }

    /// <summary>
    /// Maps the shared-mode format onto the converter's formats; anything else is an unsupported
    /// format of that device, so it fails the open rather than playing noise.
    /// </summary>
    private static AudioSampleFormat ToSampleFormat(WaveFormat format, DeviceKind kind, string name)
    {
        WaveFormat standard = format is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : format;
        AudioSampleFormat sampleFormat = (standard.Encoding, standard.BitsPerSample) switch
        {
            (WaveFormatEncoding.IeeeFloat, 32) => AudioSampleFormat.Float32,
            (WaveFormatEncoding.Pcm, 16) => AudioSampleFormat.Pcm16,
            (WaveFormatEncoding.Pcm, 24) => AudioSampleFormat.Pcm24,
            (WaveFormatEncoding.Pcm, 32) => AudioSampleFormat.Pcm32,
            _ => AudioSampleFormat.Unsupported,
        };
        if (sampleFormat == AudioSampleFormat.Unsupported)
        {
            throw HResultMapper.ToException(HResults.AUDCLNT_E_UNSUPPORTED_FORMAT, kind, DeviceOperation.Open, name);
        }

        return sampleFormat;
    }

    private static T Opening<T>(DeviceKind kind, string? name, Func<T> open)
    {
        try { return open(); }
        catch (Exception ex) { throw HResultMapper.ToException(ex, kind, DeviceOperation.Open, name); }
    }

    private static void Opening(DeviceKind kind, string? name, Action open)
        => Opening(kind, name, () => { open(); return true; });

    private static void Step(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) { Logger.Debug(ex, "Releasing the audio {What} failed ({HResult})", what, HResultFormatter.Format(ex.HResult)); }
    }
}
