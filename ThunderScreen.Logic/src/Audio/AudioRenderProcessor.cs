namespace ThunderScreen.Logic.Audio;

/// <summary>
/// One cycle of the audio thread: drain the ring, converge to the target buffer by correcting drift,
/// resample, DSP, gain.
///
/// NOT thread-safe — called from the audio thread only (the single consumer of the ring).
/// </summary>
public sealed class AudioRenderProcessor
{
    /// <summary>
    /// Single consumer: only Render reads from or skips in this ring.
    /// </summary>
    readonly SpscRingBuffer _ring;
    readonly HermiteResampler _resampler = new();
    readonly DriftController _drift;
    readonly GainRamp _gain;
    readonly DspChain _dsp;
    readonly AudioParameters _parameters;
    readonly float[] _input;
    /// <summary>
    /// Input frames consumed per output frame at zero drift; for 48000 in and 44100 out it is about
    /// 1.088.
    /// </summary>
    readonly double _baseStep;
    readonly double _inputFramesPerMs;
    /// <summary>
    /// Starts out priming, so the first cycles play silence until the ring reaches the target.
    /// </summary>
    bool _priming = true;
    PendingJump _pendingJump = PendingJump.None;
    /// <summary>
    /// Counters are written with Interlocked so the UI thread can read them while the audio thread
    /// runs.
    /// </summary>
    long _underruns;
    long _hardResyncs;
    long _levelMicroseconds;
    /// <summary>
    /// The ppm value is stored as a long in thousandths, so that it can be exchanged atomically.
    /// </summary>
    long _ppmMilli;

    /// <summary>
    /// What the previous cycle decided — applied at the beginning of the next one. Skip
    /// — drop the excess so the buffer is back at the target; Prime — fill the
    /// buffer up to the target again.
    /// </summary>
    enum PendingJump { None, Skip, Prime }

    public AudioRenderProcessor(
        SpscRingBuffer ring, int inputSampleRate, int outputSampleRate, int maxOutputFrames,
        AudioParameters parameters, DriftController drift)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(inputSampleRate, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputSampleRate, 1);
        _ring = ring ?? throw new ArgumentNullException(nameof(ring));
        _parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        _drift = drift ?? throw new ArgumentNullException(nameof(drift));

        InputSampleRate = inputSampleRate;
        OutputSampleRate = outputSampleRate;
        _baseStep = (double)inputSampleRate / outputSampleRate;
        _inputFramesPerMs = inputSampleRate / 1000.0;
        _gain = new GainRamp(outputSampleRate);
        _dsp = new DspChain(outputSampleRate);

        // A bit more than a cycle at speed 1.01 plus a small margin for the resampler.
        var inputFrames = (int)Math.Ceiling(maxOutputFrames * _baseStep * 1.01) + 8;
        // For example, 480 output frames at a step of 1 give ceil(484.8) + 8 = 493 frames, or 986
        // floats.
        _input = new float[inputFrames * AudioConstants.Channels];
    }

    public int InputSampleRate { get; }

    public int OutputSampleRate { get; }

    /// <summary>
    /// Number of cycles in which the ring buffer ran dry.
    /// </summary>
    public long Underruns => Interlocked.Read(ref _underruns);

    /// <summary>
    /// Hard resync count — skips and re-primes.
    /// </summary>
    public long HardResyncs => Interlocked.Read(ref _hardResyncs);

    /// <summary>
    /// Fill level of the ring buffer at the last cycle start, in milliseconds of the input clock.
    /// </summary>
    public double LevelMs => Interlocked.Read(ref _levelMicroseconds) / 1000.0;

    /// <summary>
    /// The target ring fill level in milliseconds.
    /// </summary>
    public double TargetMs => _drift.TargetMs;

    /// <summary>
    /// The drift controller's last correction in ppm.
    /// </summary>
    public double DriftPpm => Interlocked.Read(ref _ppmMilli) / 1000.0;

    /// <summary>
    /// We are waiting for the buffer to reach the target, and we are playing silence.
    /// </summary>
    public bool IsPriming => Volatile.Read(ref _priming);

    /// <summary>
    /// VU meter. Thread-safe read (see <see cref="LevelMeter"/>).
    /// </summary>
    public LevelMeter Meter { get; } = new();

    /// <summary>
    /// One cycle: `stereoOutput` - the f32 stereo buffer of that many frames from the host.
    /// </summary>
    public void Render(Span<float> stereoOutput, int frames)
    {
        // Frames beyond this slice of the host buffer are left untouched.
        var output = stereoOutput[..(frames * AudioConstants.Channels)];
        var targetMs = _parameters.TargetBufferMs;
        // The target is pushed every cycle, so buffer-profile and offset changes from the UI take
        // effect on the next cycle.
        _drift.TargetMs = targetMs;

        // `available` — frames of the ring buffer, `levelMs` — their duration in milliseconds of the input clock.
        var available = _ring.AvailableToRead / AudioConstants.Channels;
        // For example, 960 frames at 48 kHz give 960 / 48 = 20 ms.
        var levelMs = available / _inputFramesPerMs;
        Interlocked.Exchange(ref _levelMicroseconds, (long)(levelMs * 1000.0));
        // A jump chosen in the previous cycle is carried out before anything else reads the level.
        switch (_pendingJump)
        {
            case PendingJump.Skip:
                // Drop the surplus above the target; playback goes on, the gain ramp hides the jump.
                var toSkip = Math.Max(0, (int)((levelMs - targetMs) * _inputFramesPerMs));
                _ring.Skip(toSkip * AudioConstants.Channels);
                Interlocked.Increment(ref _hardResyncs);

                // The logic below must see the buffer after the jump, not the one before it.
                available -= toSkip;
                levelMs = available / _inputFramesPerMs;

                // The surplus is gone; restart the level filter from the new level.
                _drift.Reset(levelMs);
                break;
            case PendingJump.Prime:
                // Refill to the target instead of jumping.
                _priming = true;
                Interlocked.Increment(ref _hardResyncs);
                break;
        }

        // A decided jump is used once; a new one can only be set further down this cycle.
        _pendingJump = PendingJump.None;

        if (_priming)
        {
            // The priming check uses the level after any skip that was just made.
            if (levelMs < targetMs)
            {
                // Silence at the output's pace until the buffer reaches the target.
                output.Clear();
                // Even during silence the ramp is driven toward zero, so leaving priming fades in
                // from silence instead of starting at full gain.
                _gain.Apply(output, frames, 0f);
                Meter.Process(output, frames);
                return;
            }

            _priming = false;
            // Priming can last many cycles, so the filter is restarted from the level at which
            // playback resumes.
            _drift.Reset(levelMs);
        }

        // Level too far from the target in either direction: resync in the next cycle instead of correcting the rate.
        var hardResync = false;
        if (levelMs - targetMs > _drift.HardResyncMs)
        {
            _pendingJump = PendingJump.Skip;
            hardResync = true;
        }
        else if (targetMs - levelMs > _drift.HardResyncMs)
        {
            _pendingJump = PendingJump.Prime;
            hardResync = true;
        }

        // During a resync keep the last correction; otherwise update the controller.
        var ppm = hardResync ? _drift.AdjustmentPpm : _drift.Update(levelMs, (double)frames / OutputSampleRate);
        Interlocked.Exchange(ref _ppmMilli, (long)(ppm * 1000.0));

        // A positive ppm raises the step, so the ring is drained faster; 1000 ppm at a base step
        // of 1 gives 1.001.
        var step = _baseStep * (1.0 + ppm * 1e-6);
        // Capped at the scratch buffer; a shorter read than needed is counted as an underrun
        // below.
        var inFrames = Math.Min(_resampler.InputFramesNeeded(frames, step), _input.Length / AudioConstants.Channels);
        var read = _ring.Read(_input.AsSpan(0, inFrames * AudioConstants.Channels)) / AudioConstants.Channels;

        _resampler.Process(_input.AsSpan(0, read * AudioConstants.Channels), output, frames, step);

        if (read < inFrames)
        {
            // Buffer underrun: the resampler filled the tail with silence, we are priming again.
            Interlocked.Increment(ref _underruns);
            _priming = true;
            // Any Skip or Prime set earlier this cycle is dropped, because re-priming already
            // handles the gap.
            _pendingJump = PendingJump.None;
        }

        _dsp.Process(output, frames, _parameters.GainDb, _parameters.Balance, _parameters.Mono);
        // On a resync cycle the gain ramps toward zero to hide the jump that comes next.
        _gain.Apply(output, frames, hardResync ? 0f : _parameters.TargetGain);
        Meter.Process(output, frames);
    }
}
