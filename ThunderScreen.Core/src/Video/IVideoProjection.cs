/*
 * Declares the projection window contract: start and stop with state events shaped like the audio
 * engine's, live settings, fullscreen control, moves between monitors, and events for keys, mouse
 * activity and a context menu.
 */
using ThunderScreen.Logic.Input;
using ThunderScreen.Logic.Rendering;

namespace ThunderScreen.Core.Video;

/// <summary>
/// Lifecycle of the projection window; mirrors the audio engine states.
/// </summary>
public enum VideoProjectionState
{
    Idle,
    Starting,
    Running,
    Reconnecting,
    Stopping,
    Error,
}

public interface IVideoProjection : IDisposable
{
    VideoProjectionState State { get; }
    event EventHandler<VideoProjectionStatusEventArgs> StatusChanged;

    event Action<int, KeyModifiers>? KeyPressed;
    event Action? MouseActivity;
    event Action<int, int>? ContextMenuRequested;
    event Action<int>? ContextMenuCommand;

    void ShowContextMenu(IReadOnlyList<ContextMenuItem> items, int x, int y);

    /// <summary>
    /// Moves the window onto the given monitor, such as one listed in IDeviceCatalog.Monitors.
    /// </summary>
    void MoveToMonitor(ThunderScreen.Logic.Devices.MonitorInfo monitor);

    LiveVideoSettings Live { get; }

    nint WindowHandle { get; }

    Task StartAsync(VideoProjectionRequest request, CancellationToken cancellationToken = default);
    Task StopAsync();

    bool IsFullscreen { get; }

    void ToggleFullscreen();

    /// <summary>
    /// Takes a virtual-key code, the same int type that KeyPressed reports.
    /// </summary>
    void SetFullscreenKey(int virtualKey);

    ThunderScreen.Logic.Stats.VideoPipelineStats ReadStats();
}
