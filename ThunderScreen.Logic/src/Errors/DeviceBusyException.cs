namespace ThunderScreen.Logic.Errors;

/// <summary>
/// The device is in use by another application; waiting may resolve the condition.
/// </summary>
/// <remarks>Busy states are expected on startup — waiting not failing. Must keep backing off and retrying.</remarks>
public sealed class DeviceBusyException : DeviceException
{
    /// <inheritdoc cref="DeviceException()"/>
    public DeviceBusyException()
        : base("The device is being used by another application.")
    {
    }

    /// <inheritdoc cref="DeviceException(string)"/>
    public DeviceBusyException(string message)
        : base(message)
    {
    }

    /// <inheritdoc cref="DeviceException(string, Exception)"/>
    public DeviceBusyException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <inheritdoc cref="DeviceException(DeviceKind, int, string, string?, Exception?)"/>
    public DeviceBusyException(
        DeviceKind kind,
        int hresult,
        string message,
        string? deviceName = null,
        Exception? innerException = null)
        : base(kind, hresult, message, deviceName, innerException)
    {
    }
}
