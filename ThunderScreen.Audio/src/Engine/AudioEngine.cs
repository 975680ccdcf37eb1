using Serilog;
using ThunderScreen.Audio.Devices;
using ThunderScreen.Core.Audio;
using ThunderScreen.Logic.Audio;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Recovery;
using ThunderScreen.Logic.Stats;
using ThunderScreen.Logic.Threading;

namespace ThunderScreen.Audio.Engine;

/// <summary>
/// WASAPI pass-through from the capture card's input to an output. Start, stop and recovery run
/// one at a time on MTA threads; every (re)start builds a complete new <see cref="AudioPipeline"/>
/// and a lost device is waited for and rebound rather than reported as a failure.
/// </summary>
public sealed class AudioEngine : IAudioEngine
{
    private static readonly TimeSpan ReconnectPollInterval = TimeSpan.FromSeconds(1);
    private static readonly ILogger Logger = Log.ForContext<AudioEngine>();

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly WasapiDeviceEnumerator _devices = new();
    /// <summary>
    /// Caps failed reopens while reconnecting; waiting for an absent device spends nothing.
    /// </summary>
    private readonly RestartBudget _budget = new(maxRestarts: 5, window: TimeSpan.FromSeconds(60));

    private AudioRequest? _request;
    private AudioPipeline? _pipeline;
    private Timer? _reconnectTimer;
    private int _generation;           // invalidates failure callbacks from a superseded pipeline
    private int _state;

    public event EventHandler<AudioStatusEventArgs>? StatusChanged;

    public AudioEngineState State => (AudioEngineState)Volatile.Read(ref _state);

    /// <summary>
    /// One instance for the engine's lifetime: the UI writes it once and every pipeline reads it.
    /// </summary>
    public AudioParameters Parameters { get; } = new();

    public Task StartAsync(AudioRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return MtaThread.Run(() => StartCore(request), "AudioEngine.Start");
    }

    public Task StopAsync() => MtaThread.Run(StopCore, "AudioEngine.Stop");

    public AudioLevels ReadLevels() => Volatile.Read(ref _pipeline)?.Processor.Meter.Read() ?? default;

    public AudioPipelineStats ReadStats() => Volatile.Read(ref _pipeline)?.ReadStats() ?? new AudioPipelineStats();

    public void Dispose()
    {
        // Waits at most 10 s so Dispose cannot hang on a stuck driver.
        try { StopAsync().Wait(TimeSpan.FromSeconds(10)); }
        catch (Exception ex) { Logger.Warning(ex, "Error while disposing the audio engine"); }
    }

    private void StartCore(AudioRequest request)
    {
        _gate.Wait();
        try
        {
            // A start while running switches devices: the old pipeline goes first.
            Teardown();
            _request = request;
            _budget.Reset();
            SetState(AudioEngineState.Starting);
            Open(request.Input, request.Output);
            SetState(AudioEngineState.Running);
        }
        catch (Exception ex)
        {
            var mapped = HResultMapper.ToException(ex, DeviceKind.AudioInput, DeviceOperation.Open, request.Input.Name);
            Logger.Error(ex, "Could not start audio ({HResult})", HResultFormatter.Format(ex.HResult));
            Teardown();
            SetState(AudioEngineState.Error, mapped);
            throw mapped;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void StopCore()
    {
        _gate.Wait();
        try
        {
            if (State == AudioEngineState.Idle) return;
            Teardown();
            SetState(AudioEngineState.Idle);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Open(AudioDeviceInfo input, AudioDeviceInfo? output)
    {
        // Each pipeline's callbacks capture this generation value, which marks them stale later.
        int generation = ++_generation;
        var pipeline = AudioPipeline.Open(input, output, Parameters,
            error => MtaThread.Run(() => HandleFailure(generation, error), "AudioEngine.Recover"));
        Volatile.Write(ref _pipeline, pipeline);
    }

    private void Teardown()
    {
        StopReconnectTimer();
        var pipeline = _pipeline;
        Volatile.Write(ref _pipeline, null);
        pipeline?.Dispose();
    }

    private void HandleFailure(int generation, DeviceException error)
    {
        _gate.Wait();
        try
        {
            // Only a running pipeline recovers; after a stop or a restart the event is stale, and
            // when input and output fail together the second report finds the state changed.
            if (generation != _generation || State != AudioEngineState.Running) return;

            Logger.Warning(error, "Audio pipeline failed ({HResult})", HResultFormatter.Format(error.HResult));
            Teardown();
            if (error is DeviceLostException)
            {
                SetState(AudioEngineState.Reconnecting, error);
                _reconnectTimer = new Timer(_ => TryReconnect(), null, ReconnectPollInterval, ReconnectPollInterval);
                return;
            }

            SetState(AudioEngineState.Error, error);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void TryReconnect()
    {
        // A non-blocking wait skips this tick when a start, stop or recovery holds the gate.
        if (!_gate.Wait(0)) return;
        try
        {
            if (State != AudioEngineState.Reconnecting || _request is not { } request) return;

            AudioDeviceInfo? input = Find(AudioFlow.Capture, request.Input);
            AudioDeviceInfo? output = request.Output is null ? null : Find(AudioFlow.Render, request.Output);
            if (input is null || (request.Output is not null && output is null))
            {
                Logger.Debug("Still waiting for {Input} → {Output}", request.Input.Name, request.Output?.Name ?? "default output");
                return;
            }

            try
            {
                Open(input, output);
                StopReconnectTimer();
                SetState(AudioEngineState.Running);
                Logger.Information("Audio devices are back: {Input} reopened", input.Name);
            }
            catch (Exception ex)
            {
                var mapped = HResultMapper.ToException(ex, DeviceKind.AudioInput, DeviceOperation.Open, input.Name);
                // A device-lost error means it vanished again and costs nothing.
                if (mapped is DeviceLostException || _budget.TryConsume(TimeSpan.FromMilliseconds(Environment.TickCount64)))
                {
                    Logger.Warning("Reopening audio failed ({HResult}); retrying", HResultFormatter.Format(ex.HResult));
                    return;
                }

                Logger.Error(ex, "Reopening audio failed too often; giving up");
                StopReconnectTimer();
                SetState(AudioEngineState.Error, mapped);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Audio reconnect attempt failed ({HResult})", HResultFormatter.Format(ex.HResult));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rebinds a chosen endpoint on the current endpoint list: id, then container, then name.
    /// </summary>
    private AudioDeviceInfo? Find(AudioFlow flow, AudioDeviceInfo wanted)
        => DeviceMatcher.FindAudio(_devices.EnumerateDevices(flow, false).Items, wanted.Id, wanted.Name, wanted.ContainerId);

    private void StopReconnectTimer()
    {
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
    }

    private void SetState(AudioEngineState state, Exception? error = null)
    {
        Volatile.Write(ref _state, (int)state);
        // A throwing subscriber must not abort a state transition that holds the gate.
        try { StatusChanged?.Invoke(this, new AudioStatusEventArgs(state, error)); }
        catch (Exception ex) { Logger.Error(ex, "StatusChanged handler failed"); }
    }
}
