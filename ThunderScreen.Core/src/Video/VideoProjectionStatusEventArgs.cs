/*
 * Event payload carrying a projection state, an optional error and a format-fallback flag.
 */
using System;

namespace ThunderScreen.Core.Video;

/// <summary>
/// The error and the fallback flag are optional parameters, so callers can pass only the state.
/// </summary>
public sealed class VideoProjectionStatusEventArgs(
    VideoProjectionState state,
    Exception? error = null,
    bool formatFellBackToAutomatic = false) : EventArgs
{
    public VideoProjectionState State { get; } = state;
    public Exception? Error { get; } = error;
    public bool FormatFellBackToAutomatic { get; } = formatFellBackToAutomatic;
}
