/*
 * Names device kinds and failure categories; None is the category's zero default.
 */
namespace ThunderScreen.Logic.Errors;

public enum DeviceKind
{
    VideoCapture,
    AudioInput,
    AudioOutput,
    Gpu
}

public enum DeviceErrorCategory
{
    None,
    Unknown,
    AccessDenied,
    Busy,
    Lost,
    FormatNotSupported,
    GpuDeviceLost
}
