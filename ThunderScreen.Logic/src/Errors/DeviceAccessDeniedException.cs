namespace ThunderScreen.Logic.Errors;

/// <summary>
/// The device could not be opened because Windows privacy settings deny this application access to
/// the camera or microphone.
/// </summary>
/// <remarks>
/// Unlike the busy and lost variants, a retry loop cannot win here: the remedy lives in Windows
/// Settings, so this wants the user's attention rather than a poll.
/// </remarks>
public sealed class DeviceAccessDeniedException : DeviceException
{
    /// <inheritdoc cref="DeviceException()"/>
    public DeviceAccessDeniedException()
        : base("Access to the device is blocked by Windows privacy settings.")
    {
    }

    /// <inheritdoc cref="DeviceException(string)"/>
    public DeviceAccessDeniedException(string message)
        : base(message)
    {
    }

    /// <inheritdoc cref="DeviceException(string, Exception)"/>
    public DeviceAccessDeniedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <inheritdoc cref="DeviceException(DeviceKind, int, string, string?, Exception?)"/>
    public DeviceAccessDeniedException(
        DeviceKind kind,
        int hresult,
        string message,
        string? deviceName = null,
        Exception? innerException = null)
        : base(kind, hresult, message, deviceName, innerException)
    {
    }
}
