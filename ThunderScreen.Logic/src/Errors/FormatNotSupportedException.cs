namespace ThunderScreen.Logic.Errors;

/// <summary>
/// The device cannot deliver the requested format.
/// </summary>
/// <remarks>Raised by the format selector fallback chain when it runs out of candidates.</remarks>
public sealed class FormatNotSupportedException : DeviceException
{
    /// <inheritdoc cref="DeviceException()"/>
    public FormatNotSupportedException()
        : base("The requested format is not supported by the device.")
    {
    }

    /// <inheritdoc cref="DeviceException(string)"/>
    public FormatNotSupportedException(string message)
        : base(message)
    {
    }

    /// <inheritdoc cref="DeviceException(string, Exception)"/>
    public FormatNotSupportedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <inheritdoc cref="DeviceException(DeviceKind, int, string, string?, Exception?)"/>
    public FormatNotSupportedException(
        DeviceKind kind,
        int hresult,
        string message,
        string? deviceName = null,
        Exception? innerException = null)
        : base(kind, hresult, message, deviceName, innerException)
    {
    }
}
