/*
 * Holds named HRESULT constants and turns failure codes into typed device exceptions. HResults
 * builds a value-to-name table by reflection over its own constants, which GetName reads.
 * HResultMapper.Classify sorts a code into a category, checking the named codes first and then a
 * fallback for the device kind and operation. ToException builds a message from the kind,
 * category, operation, formatted code and optional device name, then picks the exception type that
 * matches the category.
 */
namespace ThunderScreen.Logic.Errors;

/// <summary>HRESULT constants seen from this app's media, audio and DXGI paths.</summary>
public static class HResults
{
    public const int S_OK = 0;
    /// <summary>
    /// unchecked reinterprets these hex values, which are too large for int, as negative ints, so
    /// every failure code is below zero and Classify can treat any value of zero or more as
    /// success.
    /// </summary>
    public const int E_NOTIMPL = unchecked((int)0x80004001);
    public const int E_NOINTERFACE = unchecked((int)0x80004002);
    public const int E_POINTER = unchecked((int)0x80004003);
    public const int E_ABORT = unchecked((int)0x80004004);
    public const int E_FAIL = unchecked((int)0x80004005);
    public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
    public const int E_ACCESSDENIED = unchecked((int)0x80070005);
    public const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
    public const int E_INVALIDARG = unchecked((int)0x80070057);

    // WinError.h
    public const int ERROR_FILE_NOT_FOUND = unchecked((int)0x80070002);
    /// <summary>
    /// These are Win32 error codes wrapped as HRESULTs with facility 7 (0x8007xxxx), so ERROR_BUSY
    /// here carries Win32 code 0xAA in its low bits rather than being the raw Win32 value.
    /// </summary>
    public const int ERROR_GEN_FAILURE = unchecked((int)0x8007001F);
    public const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
    public const int ERROR_DEV_NOT_EXIST = unchecked((int)0x80070037);
    public const int ERROR_BUSY = unchecked((int)0x800700AA);
    public const int ERROR_NO_SUCH_DEVICE = unchecked((int)0x800701B1);
    public const int ERROR_DEVICE_NOT_CONNECTED = unchecked((int)0x8007048F);
    public const int ERROR_NOT_FOUND = unchecked((int)0x80070490);
    public const int ERROR_DEVICE_REMOVED = unchecked((int)0x80070651);
    public const int ERROR_DEVICE_IN_USE = unchecked((int)0x80070964);

    // MFError.h
    public const int MF_E_INVALIDREQUEST = unchecked((int)0xC00D36B2);
    public const int MF_E_INVALIDMEDIATYPE = unchecked((int)0xC00D36B4);
    public const int MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);
    public const int MF_E_HW_MFT_FAILED_START_STREAMING = unchecked((int)0xC00D3704);
    public const int MF_E_SHUTDOWN = unchecked((int)0xC00D3E85);
    public const int MF_E_VIDEO_RECORDING_DEVICE_INVALIDATED = unchecked((int)0xC00D3EA2);
    public const int MF_E_VIDEO_RECORDING_DEVICE_PREEMPTED = unchecked((int)0xC00D3EA3);
    public const int MF_E_VIDEO_DEVICE_LOCKED = unchecked((int)0xC00D4E24);
    public const int MF_E_NO_CAPTURE_DEVICES_AVAILABLE = unchecked((int)0xC00DABE0);

    // AudioClient.h FACILITY_AUDCLNT errors.
    public const int AUDCLNT_E_NOT_INITIALIZED = unchecked((int)0x88890001);
    public const int AUDCLNT_E_DEVICE_INVALIDATED = unchecked((int)0x88890004);
    public const int AUDCLNT_E_UNSUPPORTED_FORMAT = unchecked((int)0x88890008);
    public const int AUDCLNT_E_DEVICE_IN_USE = unchecked((int)0x8889000A);
    public const int AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED = unchecked((int)0x8889000E);
    public const int AUDCLNT_E_ENDPOINT_CREATE_FAILED = unchecked((int)0x8889000F);
    public const int AUDCLNT_E_SERVICE_NOT_RUNNING = unchecked((int)0x88890010);
    public const int AUDCLNT_E_RESOURCES_INVALIDATED = unchecked((int)0x88890026);

    // DXGI.h
    public const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    public const int DXGI_ERROR_UNSUPPORTED = unchecked((int)0x887A0004);
    public const int DXGI_ERROR_DEVICE_REMOVED = unchecked((int)0x887A0005);
    public const int DXGI_ERROR_DEVICE_HUNG = unchecked((int)0x887A0006);
    public const int DXGI_ERROR_DEVICE_RESET = unchecked((int)0x887A0007);
    public const int DXGI_ERROR_DRIVER_INTERNAL_ERROR = unchecked((int)0x887A0020);

    /// <summary>
    /// The table is built once, when the type is first used.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> Names = BuildNames();

    /// <summary>
    /// Returns null for any code without a constant here.
    /// </summary>
    public static string? GetName(int hresult) =>
        Names.GetValueOrDefault(hresult);

    private static System.Collections.Generic.Dictionary<int, string> BuildNames()
    {
        var names = new System.Collections.Generic.Dictionary<int, string>();

        foreach (var field in typeof(HResults).GetFields(
                     System.Reflection.BindingFlags.Public |
                     System.Reflection.BindingFlags.Static))
        {
            // Only const int fields are taken; Names is neither public nor a literal, so it is
            // skipped.
            if (!field.IsLiteral ||
                field.FieldType != typeof(int) ||
                field.GetRawConstantValue() is not int value)
            {
                continue;
            }

            // If two constants ever share a value, TryAdd keeps whichever field is enumerated
            // first instead of throwing.
            names.TryAdd(value, field.Name);
        }

        return names;
    }
}

/// <summary>Maps common Windows device HRESULTs to one typed exception family.</summary>
public static class HResultMapper
{
    /// <summary>
    /// Arms are checked top to bottom. A code not named in any arm becomes Busy only for a video
    /// capture device during StartStreaming; otherwise it becomes Unknown. For example, E_FAIL is
    /// Busy for VideoCapture with StartStreaming and Unknown for AudioInput.
    /// </summary>
    public static DeviceErrorCategory Classify(
        int hresult,
        DeviceKind kind,
        DeviceOperation operation = DeviceOperation.Other) => hresult switch
    {
        >= 0 => DeviceErrorCategory.None,
        HResults.E_ACCESSDENIED
            => DeviceErrorCategory.AccessDenied,
        HResults.DXGI_ERROR_DEVICE_REMOVED or HResults.DXGI_ERROR_DEVICE_HUNG or
               HResults.DXGI_ERROR_DEVICE_RESET or HResults.DXGI_ERROR_DRIVER_INTERNAL_ERROR
            => DeviceErrorCategory.GpuDeviceLost,
        HResults.ERROR_BUSY or HResults.ERROR_SHARING_VIOLATION or HResults.ERROR_DEVICE_IN_USE or
            HResults.AUDCLNT_E_DEVICE_IN_USE or HResults.AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED or
            HResults.MF_E_HW_MFT_FAILED_START_STREAMING or
            HResults.MF_E_VIDEO_RECORDING_DEVICE_PREEMPTED or HResults.MF_E_VIDEO_DEVICE_LOCKED
            => DeviceErrorCategory.Busy,
        HResults.ERROR_FILE_NOT_FOUND or HResults.ERROR_DEV_NOT_EXIST or HResults.ERROR_NO_SUCH_DEVICE or
            HResults.ERROR_NOT_FOUND or HResults.ERROR_DEVICE_NOT_CONNECTED or
            HResults.ERROR_DEVICE_REMOVED or
            HResults.MF_E_VIDEO_RECORDING_DEVICE_INVALIDATED or
            HResults.AUDCLNT_E_DEVICE_INVALIDATED or HResults.AUDCLNT_E_RESOURCES_INVALIDATED
            => DeviceErrorCategory.Lost,
        HResults.MF_E_INVALIDMEDIATYPE or
            HResults.AUDCLNT_E_UNSUPPORTED_FORMAT
            => DeviceErrorCategory.FormatNotSupported,
        _ when kind == DeviceKind.VideoCapture && operation == DeviceOperation.StartStreaming
            => DeviceErrorCategory.Busy,
        _ => DeviceErrorCategory.Unknown
    };

    /// <summary>
    /// The message has the shape "&lt;kind name&gt; &lt;category words&gt; during
    /// &lt;operation&gt;: &lt;formatted code&gt;", followed by " [name]" when a device name is
    /// given; E_ACCESSDENIED for AudioInput gives "Audio input access denied during ...".
    /// </summary>
    public static DeviceException ToException(
        int hresult,
        DeviceKind kind,
        DeviceOperation operation = DeviceOperation.Other,
        string? deviceName = null,
        System.Exception? innerException = null)
    {
        var category = Classify(hresult, kind, operation);
        var displayName = DescribeKind(kind);
        var displayResult = HResultFormatter.Format(hresult);
        var subject = deviceName is null ? string.Empty : " [" + deviceName + "]";
        var message = $"{displayName} {Describe(category)} during {operation}: {displayResult}{subject}";

        // GpuDeviceLost, Unknown and None have no subclass and fall through to the base
        // DeviceException.
        return category switch
        {
            DeviceErrorCategory.AccessDenied =>
                new DeviceAccessDeniedException(kind, hresult, message, deviceName, innerException),
            DeviceErrorCategory.Busy =>
                new DeviceBusyException(kind, hresult, message, deviceName, innerException),
            DeviceErrorCategory.Lost =>
                new DeviceLostException(kind, hresult, message, deviceName, innerException),
            DeviceErrorCategory.FormatNotSupported =>
                new FormatNotSupportedException(kind, hresult, message, deviceName, innerException),
            _ => new DeviceException(kind, hresult, message, deviceName, innerException)
        };
    }

    public static DeviceException ToException(
        System.Exception exception,
        DeviceKind kind,
        DeviceOperation operation = DeviceOperation.Other,
        string? deviceName = null)
    {
        System.ArgumentNullException.ThrowIfNull(exception);
        // An exception that is already a DeviceException is returned as it is, so the kind,
        // operation and name passed here are ignored; any other exception is classified by its
        // HResult and kept as the inner exception.
        return exception as DeviceException ??
               ToException(exception.HResult, kind, operation, deviceName, exception);
    }

    private static string DescribeKind(DeviceKind kind) => kind switch
    {
        DeviceKind.VideoCapture => "Video capture device",
        DeviceKind.AudioInput => "Audio input",
        DeviceKind.AudioOutput => "Audio output",
        DeviceKind.Gpu => "GPU",
        _ => "Device"
    };

    /// <summary>
    /// None reads "no error", and Unknown or any other category reads "failed".
    /// </summary>
    private static string Describe(DeviceErrorCategory category) => category switch
    {
        DeviceErrorCategory.AccessDenied => "access denied",
        DeviceErrorCategory.Busy => "busy",
        DeviceErrorCategory.Lost => "lost",
        DeviceErrorCategory.FormatNotSupported => "format not supported",
        DeviceErrorCategory.GpuDeviceLost => "device removed/reset",
        _ => category == DeviceErrorCategory.None ? "no error" : "failed"
    };
}
