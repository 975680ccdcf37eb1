namespace ThunderScreen.Logic.Errors;

/// <summary>
/// The device was disconnected, replugged, or otherwise invalidated.
/// </summary>
/// <remarks>Consumed by the polling loop, which treats loss as expected rather than exceptional; the video projection and the audio engine go to Reconnecting and wait for the device rather than fail.</remarks>
public sealed class DeviceLostException : DeviceException
{
    /// <inheritdoc cref="DeviceException()"/>
    public DeviceLostException()
        : base("The device was disconnected or invalidated.")
    {
    }

    /// <inheritdoc cref="DeviceException(string)"/>
    public DeviceLostException(string message)
        : base(message)
    {
    }

    /// <inheritdoc cref="DeviceException(string, Exception)"/>
    public DeviceLostException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <inheritdoc cref="DeviceException(DeviceKind, int, string, string?, Exception?)"/>
    public DeviceLostException(
        DeviceKind kind,
        int hresult,
        string message,
        string? deviceName = null,
        Exception? innerException = null)
        : base(kind, hresult, message, deviceName, innerException)
    {
    }
}
