using ThunderScreen.Logic.Errors;

namespace ThunderScreen.App.ViewModels;

/// <summary>Maps device/capture failures to user-facing text (Windows-style, short).</summary>
internal static class ErrorMessages
{
    /// <summary>The status text for a capture failure.</summary>
    public static string For(Exception? error) => error switch
    {
        DeviceAccessDeniedException { Kind: DeviceKind.VideoCapture } => UiText.Get("Error.CameraPrivacy"),
        DeviceBusyException => UiText.Get("Error.DeviceBusy"),
        DeviceLostException => UiText.Get("Error.DeviceLost"),
        FormatNotSupportedException => UiText.Get("Error.FormatGone"),
        _ => UiText.Get("Error.Generic"),
    };

    /// <summary>The action button offered alongside the video strip error.</summary>
    public static ErrorAction VideoActionFor(Exception? error) => error switch
    {
        DeviceAccessDeniedException => ErrorAction.OpenCameraPrivacy,
        DeviceBusyException or DeviceLostException => ErrorAction.Retry,
        null => ErrorAction.None,
        _ => ErrorAction.Retry,
    };

    /// <summary>The action button offered alongside the audio strip error.</summary>
    public static ErrorAction AudioActionFor(Exception? error) => error switch
    {
        DeviceAccessDeniedException => ErrorAction.OpenMicPrivacy,
        null => ErrorAction.None,
        _ => ErrorAction.Retry,
    };

    /// <summary>Display text for an <see cref="ErrorAction"/>.</summary>
    public static string ActionText(ErrorAction action) => action switch
    {
        ErrorAction.OpenCameraPrivacy => UiText.Get("Action.OpenCameraPrivacy"),
        ErrorAction.OpenMicPrivacy => UiText.Get("Action.OpenMicPrivacy"),
        ErrorAction.Retry => UiText.Get("Action.Retry"),
        _ => string.Empty,
    };

    /// <summary>The text for an audio capture failure.</summary>
    public static string ForAudio(Exception? error) => error switch
    {
        DeviceAccessDeniedException { Kind: DeviceKind.AudioInput } => UiText.Get("Error.MicPrivacy"),
        DeviceBusyException => UiText.Get("Error.AudioBusy"),
        DeviceLostException => UiText.Get("Error.AudioLost"),
        _ => UiText.Get("Error.AudioGeneric"),
    };
}
