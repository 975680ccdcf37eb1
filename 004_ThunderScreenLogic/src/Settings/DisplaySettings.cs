using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Logic.Settings;

public record DisplaySettings
{
    public string? MonitorDeviceName { get; init; }
    public ScalingMode Scaling { get; init; }
    public PresentMode PresentMode { get; init; }
    public bool StartFullscreen { get; init; }
    /// <summary>
    /// Colour range and matrix are saved as enum names, so renaming a member breaks reading older
    /// files.
    /// </summary>
    public ColorRangeSetting ColorRange { get; init; }
    public ColorMatrixSetting ColorMatrix { get; init; }
}
