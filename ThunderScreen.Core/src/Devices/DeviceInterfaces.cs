/*
 * Declares device discovery contracts: enumerators for video, audio endpoints and monitors each
 * return an EnumerationResult, and a catalog exposes their latest lists and issues and raises
 * change events.
 */
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Core.Devices;

/// <summary>
/// Flags, so one notification can combine several kinds, for example Video | Monitors gives 9.
/// </summary>
[Flags]
public enum DeviceChangeKind
{
    None = 0,
    Video = 1,
    AudioEndpoints = 2,
    DefaultAudioOutput = 4,
    Monitors = 8,
}

public interface IDeviceChangeSource : IDisposable
{
    event Action<DeviceChangeKind> Changed;

    void Start();
}

public interface IDeviceCatalog
{
    event EventHandler<DeviceCatalogChangedEventArgs> Changed;

    void StartWatching();

    IReadOnlyList<VideoDeviceInfo> VideoDevices { get; }

    IReadOnlyList<AudioDeviceInfo> AudioInputs { get; }

    IReadOnlyList<AudioDeviceInfo> AudioOutputs { get; }
    IReadOnlyList<MonitorInfo> Monitors { get; }
    IReadOnlyList<EnumerationIssue> LastIssues { get; }

    void Refresh();

    /// <summary>
    /// Returns null when no audio input pairs with the given video device.
    /// </summary>
    DevicePairing? FindPairedAudioInput(VideoDeviceInfo video);

    EnumerationResult<VideoFormat> GetFormats(VideoDeviceInfo video);
}

public interface IVideoDeviceEnumerator
{
    EnumerationResult<VideoDeviceInfo> EnumerateDevices();

    EnumerationResult<VideoFormat> GetNativeFormats(VideoDeviceInfo device);
}

public interface IVideoContainerIdResolver
{
    ContainerIdLookup Resolve(string symbolicLink);
}

public interface IAudioDeviceEnumerator
{
    /// <summary>
    /// The audio engine passes false for includeInactive on each reconnect poll when rebinding a
    /// lost endpoint.
    /// </summary>
    EnumerationResult<AudioDeviceInfo> EnumerateDevices(AudioFlow flow, bool includeInactive);

    AudioMixFormat GetMixFormat(string deviceId);
}

public interface IMonitorEnumerator
{
    EnumerationResult<MonitorInfo> EnumerateMonitors();
}
