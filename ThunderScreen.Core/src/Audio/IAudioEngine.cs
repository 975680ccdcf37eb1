/*
 * Defines the audio engine contract the UI drives: StartAsync with a request, StopAsync,
 * StatusChanged events carrying each new state with any error, and polled levels and stats.
 */
using ThunderScreen.Logic.Audio;

namespace ThunderScreen.Core.Audio;

public enum AudioEngineState
{
    Idle,
    Starting,
    Running,
    Reconnecting,
    Stopping,
    Error,
}

/// <summary>
/// Output may be null; the engine then opens no named output and, while reconnecting, waits only
/// for the input endpoint to come back.
/// </summary>
public sealed record AudioRequest(ThunderScreen.Logic.Devices.AudioDeviceInfo Input, ThunderScreen.Logic.Devices.AudioDeviceInfo? Output);

public interface IAudioEngine : IDisposable
{
    AudioEngineState State { get; }
    event EventHandler<AudioStatusEventArgs> StatusChanged;

    AudioParameters Parameters { get; }

    Task StartAsync(AudioRequest request);
    Task StopAsync();

    ThunderScreen.Logic.Stats.AudioPipelineStats ReadStats();
    ThunderScreen.Logic.Audio.AudioLevels ReadLevels();
}

public sealed class AudioStatusEventArgs : EventArgs
{
    public AudioStatusEventArgs(AudioEngineState state, Exception? error = null)
    {
        State = state;
        Error = error;
    }

    public AudioEngineState State { get; }
    public Exception? Error { get; }
}
