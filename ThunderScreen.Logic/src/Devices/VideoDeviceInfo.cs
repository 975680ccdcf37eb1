namespace ThunderScreen.Logic.Devices;

/// <summary>
/// Identity of one capture device; Id and Name are set at construction, the grouping and hardware
/// flags are optional and stay null when unknown.
/// </summary>
public sealed record VideoDeviceInfo(
    string Id,
    string Name)
{
    /// <summary>
    /// Container identifier; if present, it groups all interfaces of one physical device.
    /// null means none was provided; then <see cref="ContainerIdSource"/> tells how the device was grouped.
    /// </summary>
    public Guid? ContainerId { get; init; }

    /// <summary>
    /// Origin of the grouping (container identifier is strong; friendly name is weak and guessed).
    /// </summary>
    public string? ContainerIdSource { get; init; }

    /// <summary>
    /// Whether the device is real hardware rather than a virtual source, if known.
    /// null when it could not be determined.
    /// </summary>
    public bool? IsHardwareSource { get; init; }
}
