/*
 * Bit values for the flags reported with each read-sample completion.
 */
namespace ThunderScreen.Video.Capture;

/// <summary>MF_SOURCE_READERF_* ReadSample completion flags.</summary>
internal static class SourceReaderFlags
{
    /// <summary>
    /// Each constant is a single distinct bit, so several can be set in one flags value and each is
    /// tested with a bitwise AND.
    /// </summary>
    public const uint Error = 0x00000001;                 // MF_SOURCE_READERF_ERROR
    public const uint EndOfStream = 0x00000002;           // MF_SOURCE_READERF_ENDOFSTREAM
    public const uint NewStream = 0x00000004;             // MF_SOURCE_READERF_NEWSTREAM
    public const uint NativeMediaTypeChanged = 0x00000010; // MF_SOURCE_READERF_NATIVEMEDIATYPECHANGED
    public const uint CurrentMediaTypeChanged = 0x00000020; // MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED
    public const uint AllEffectsRemoved = 0x00000200;     // MF_SOURCE_READERF_ALLEFFECTSREMOVED
    public const uint StreamTick = 0x00000100;            // MF_SOURCE_READERF_STREAMTICK
}
