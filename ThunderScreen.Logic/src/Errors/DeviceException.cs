namespace ThunderScreen.Logic.Errors;

/// <summary>
/// Base type for device failures.
/// </summary>
/// <remarks>
/// Carries the raw HRESULT so diagnostics can name it; the specific subtypes let the polling loop
/// decide how to react without sniffing values. The specific exception types
/// enrich the same underlying HRESULT rather than replacing it, so a catch site may filter on either
/// the category or the original value.
/// </remarks>
public class DeviceException : Exception
{
    /// <inheritdoc/>
    public DeviceException()
    {
    }

    /// <inheritdoc/>
    public DeviceException(string message)
        : base(message)
    {
    }

    /// <inheritdoc/>
    public DeviceException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Initializes the enriched diagnostic exception, wiring <see cref="Exception.HResult"/> so any
    /// catch site can filter on either the category or the raw value.
    /// </summary>
    /// <param name="kind">Which device family failed.</param>
    /// <param name="hresult">The HRESULT the failure carries.</param>
    /// <param name="message">The diagnostic message — names the operation, never frame or audio data.</param>
    /// <param name="deviceName">Display name, when known — never a symbolic link or import address.</param>
    /// <param name="innerException">The wrapped lower-level exception, when there is one.</param>
    public DeviceException(
        DeviceKind kind,
        int hresult,
        string message,
        string? deviceName = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // Kind and DeviceName are set only by this constructor; the other constructors leave Kind
        // at its default and DeviceName null.
        Kind = kind;
        DeviceName = deviceName;
        // Setting Exception.HResult keeps the raw code on the exception itself, so a catch filter
        // can match the original value.
        HResult = hresult;
    }

    /// <summary>The device family that failed, which picks the user message and the log prefix.</summary>
    public DeviceKind Kind { get; }

    /// <summary>The device's display name, when one is known at the failure site — never a symbolic link or an audio import address, which identify the same hardware currently and not across reconnects.</summary>
    public string? DeviceName { get; }
}
