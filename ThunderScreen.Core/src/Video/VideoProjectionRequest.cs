/*
 * Bundles the capture device and requested format with optional color, scaling, presentation,
 * monitor and fullscreen choices for a video projection.
 */
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Core.Video;

public sealed record VideoProjectionRequest(
    VideoDeviceInfo Device,
    FormatRequest Format)
{
    /// <summary>
    /// When left unset, these hold their enum's zero value.
    /// </summary>
    public ColorMatrixSetting Matrix { get; init; }
    public ColorRangeSetting Range { get; init; }
    public ScalingMode Scaling { get; init; }
    public PresentMode PresentMode { get; init; }
    public MonitorInfo? Monitor { get; init; }
    public bool StartFullscreen { get; init; }
}
