namespace ThunderScreen.Logic.Devices;


/// <summary>
///   Represents a display monitor.
/// </summary>
/// <remarks>
///   Coordinates are physical pixels in desktop space.
///   The primary monitor origin is (0,0); other monitors may have negative X or Y.
/// </remarks>
/// <param name="DeviceName">Win32 GDI device name, e.g. <c>\\.\DISPLAY1</c>.</param>
/// <param name="FriendlyName">Human-readable display name, or null.</param>
/// <param name="Bounds">Full physical pixel rectangle in desktop space.</param>
/// <param name="WorkArea">Taskbar/panel-excluded working rectangle.</param>
/// <param name="IsPrimary">True if this is the primary display.</param>
/// <param name="RefreshRateHz">Vertical refresh rate in Hz, or 0 when unavailable.</param>
public sealed record MonitorInfo(
    string DeviceName,
    string? FriendlyName,
    PixelRect Bounds,
    PixelRect WorkArea,
    bool IsPrimary,
    int RefreshRateHz)
{
    /// <summary>
    ///   Gets the ordinal index of this monitor in enumeration order.
    ///   Defaults to 0 when not provided.
    /// </summary>
    public int Number { get; init; }

    /// <summary>
    ///   Gets the device interface path (e.g. "\\?\display#..."),
    ///   or null. Used for unique monitor identification.
    /// </summary>
    public string? DevicePath { get; init; }
}
