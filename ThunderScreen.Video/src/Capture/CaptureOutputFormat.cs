using ThunderScreen.Logic.Video;

namespace ThunderScreen.Video.Capture;

/// <summary>
/// The source reader's output format: the negotiated video format plus its subtype, luma
/// frame size and advisory default stride.
/// </summary>
/// <param name="Native">The negotiated output video format.</param>
/// <param name="Subtype">The video subtype.</param>
/// <param name="Width">Luma frame width in pixels.</param>
/// <param name="Height">Luma frame height in pixels.</param>
/// <param name="DefaultStride">The type's advisory <c>MF_MT_DEFAULT_STRIDE</c>.</param>
internal sealed record CaptureOutputFormat(
    VideoFormat Native,
    VideoSubtype Subtype,
    int Width,
    int Height,
    int DefaultStride)
{
    /// <summary>True when the native format is compressed.</summary>
    public bool IsDecoded => Native.IsCompressed;
}
