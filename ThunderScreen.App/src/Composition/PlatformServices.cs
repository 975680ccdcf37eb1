using ThunderScreen.Audio.Devices;
using ThunderScreen.Audio.Engine;
using ThunderScreen.Core.Audio;
using ThunderScreen.Core.Devices;
using ThunderScreen.Core.Video;
using ThunderScreen.Logic.Settings;
using ThunderScreen.Video;
using ThunderScreen.Video.Capture;
using ThunderScreen.Video.Display;
using ThunderScreen.Video.Gpu;

namespace ThunderScreen.App.Composition;

/// <summary>
/// The only place concrete platform implementations are named. Every consumer
/// above receives interfaces, so swapping an enumerator, the projection or the
/// audio engine is a one-line change here rather than an edit across layers.
/// </summary>
internal sealed class PlatformServices
{
    public IVideoDeviceEnumerator VideoEnumerator { get; } = new MfVideoDeviceEnumerator();

    public IAudioDeviceEnumerator AudioEnumerator { get; } = new WasapiDeviceEnumerator();

    public IMonitorEnumerator MonitorEnumerator { get; } = new MonitorEnumerator();

    public IGpuInfoProvider GpuInfo { get; } = new DxgiGpuInfoProvider();

    public IVideoContainerIdResolver ContainerIdResolver { get; } = new WinRtVideoContainerIdResolver();

    /// <summary>
    /// The watchers are created per catalog rather than shared, so each catalog gets its own change
    /// sources.
    /// </summary>
    public DeviceCatalog CreateDeviceCatalog() => new(
        VideoEnumerator,
        AudioEnumerator,
        MonitorEnumerator,
        ContainerIdResolver,
        [new WinRtVideoDeviceWatcher(), new WasapiDeviceWatcher(), new DisplayChangeSource()]);

    /// <summary>
    /// The projection is built on the same video enumerator instance that the catalog uses.
    /// </summary>
    public IVideoProjection CreateVideoProjection() => new VideoProjection(VideoEnumerator);

    public IAudioEngine CreateAudioEngine() => new AudioEngine();

    /// <summary>
    /// Settings load problems are logged at Information level with the store's own message, not
    /// raised.
    /// </summary>
    public ISettingsStore CreateSettingsStore() => new JsonSettingsStore(
        JsonSettingsStore.DefaultPath,
        (message, ex) => Serilog.Log.ForContext<JsonSettingsStore>().Information(ex, "{Message}", message));

    /// <summary>
    /// Returns the runtime handle, so the caller owns its lifetime and must keep it alive while
    /// video is in use.
    /// </summary>
    public static MediaFoundationRuntime StartMediaFoundation() => MediaFoundationRuntime.Start();
}
