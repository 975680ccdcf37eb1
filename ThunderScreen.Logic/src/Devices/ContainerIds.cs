namespace ThunderScreen.Logic.Devices;

/// <summary>
/// Sentinel values and helpers around the <c>PKEY_Device_ContainerId</c> device property.
/// </summary>
/// <remarks>
/// Per <see href="https://learn.microsoft.com/windows/win32/properties/props-pkey-device-containerid">PKEY_Device_ContainerId</see>,
/// Windows assigns container value <c>00000000-0000-0000-FFFF-FFFFFFFFFFFF</c> when it cannot tell whether two
/// composite-device child devices belong together — most commonly for devices attached through USB hubs, exactly
/// the situation a capture card pair on a shared hub produces. Pairing on that value would wrongly pair distinct
/// cards, so every pairing path must treat it as "unknown" rather than as a real shared identity.
/// </remarks>
public static class ContainerIds
{
    /// <summary>The "no container in common with any device" sentinel value.</summary>
    public static readonly Guid NoContainer = new("00000000-0000-0000-ffff-ffffffffffff");

    /// <summary>
    /// True when <paramref name="containerId"/> is present and names a real container rather than one of the
    /// sentinel values (the all-zero "none" value or <see cref="NoContainer"/>).
    /// </summary>
    public static bool IsMeaningful(Guid? containerId)
        => containerId is { } id && id != Guid.Empty && id != NoContainer;

    /// <summary>
    /// Converts a raw <c>PKEY_Device_ContainerId</c> property payload into a <see cref="Guid"/>.
    /// </summary>
    public static Guid? FromPropertyValue(object? value)
        => value switch
        {
            Guid guid => guid,
            string text when Guid.TryParse(text.Trim(), out var parsed) => parsed,
            byte[] bytes when bytes.Length == 16 => new Guid(bytes),
            _ => null,
        };
}
