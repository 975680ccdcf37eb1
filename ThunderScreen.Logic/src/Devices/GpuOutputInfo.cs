namespace ThunderScreen.Logic.Devices;

/// <summary>
///   Represents a DXGI output attached to a GPU adapter.
/// </summary>
/// <param name="DeviceName">
///   Windows adapter GDI device name.
/// </param>
/// <param name="DesktopCoordinates">
///   Output desktop coordinates.
/// </param>
/// <param name="AttachedToDesktop">
///   Desktop-attached state reported by DXGI.
/// </param>
public sealed record GpuOutputInfo(string DeviceName, PixelRect DesktopCoordinates, bool AttachedToDesktop);
