using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Logic.Settings;

/// <summary>Display target and rendering settings.</summary>
public sealed record DisplaySettings
{
    /// <summary>
    /// Monitor device name ("\\.\DISPLAY2"); null = the display the window is on.
    /// Matched by DXGI device name, never by handle, and degraded
    /// with visible status when disconnected.
    /// </summary>
    public string? MonitorDeviceName { get; init; }

    /// <summary>Fit / Fill / 1:1.</summary>
    public ScalingMode Scaling { get; init; } = ScalingMode.Fit;

    /// <summary>
    /// The device-name format shown above is the Windows display name, so a stored value matches
    /// only while that monitor keeps the same name.
    /// </summary>
    public PresentMode PresentMode { get; init; } = PresentMode.VSync;
    /// <summary>
    /// Defaults here apply both to a new install and to any field missing from the file.
    /// </summary>
    public bool StartFullscreen { get; init; } = true;

    /// <summary>SDR range interpretation.</summary>
    /// <remarks>
    /// Colour range and matrix are saved as enum names, so renaming a member breaks reading older
    /// files.
    /// </remarks>
    public ColorRangeSetting ColorRange { get; init; } =
        ColorRangeSetting.Auto;

    /// <summary>SDR matrix interpretation — "black/static" symptom.</summary>
    public ColorMatrixSetting ColorMatrix { get; init; } =
        ColorMatrixSetting.Auto;
}
