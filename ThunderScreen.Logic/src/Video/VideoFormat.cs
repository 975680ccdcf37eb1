using System.Globalization;

namespace ThunderScreen.Logic.Video;

/// <summary>
/// A capture stream's negotiated format, resolved once from the source reader's
/// media type and then carried immutably along the capture path.
/// </summary>
/// <remarks>
/// The fields cover what is needed to negotiate a match for the stream being
/// presented - frame geometry, cadence, pixel layout and the colour metadata the
/// shader needs to decode the pixels correctly. All values are optional from
/// Media Foundation's point of view, hence the defaults.
/// </remarks>
public sealed record VideoFormat(int Width, int Height, FrameRate FrameRate, VideoSubtype Subtype, Guid SubtypeGuid)
{
    /// <summary>The picture's Y'CbCr matrix; the enum's default unless the stream tags it.</summary>
    public ColorMatrix Matrix
    {
        get;
        init;
    }

    /// <summary>The integer codes' numeric range.</summary>
    public ColorRange Range
    {
        get;
        init;
    }

    // Pixels are not necessarily square; carrying the aspect means the upload path can
    // correct it instead of silently rendering a squashed or stretched picture.

    /// <summary>The pixels' aspect ratio's numerator. Defaults to <c>1</c> (square pixels).</summary>
    public uint PixelAspectNumerator
    {
        get;
        init;
    } = 1;
    /// <summary>The pixels' aspect ratio's denominator. Defaults to <c>1</c> (square pixels).</summary>
    public uint PixelAspectDenominator
    {
        get;
        init;
    } = 1;
    /// <summary>
    /// The subtype's offset into the negotiation catalog, for constant-time
    /// lookup. <c>-1</c> means "not known".
    /// </summary>
    public int NativeIndex
    {
        // Stays -1 unless an initializer sets it, so lookups must treat -1 as a miss rather than
        // an index.
        get;
        init;
    } = -1;
    /// <summary>Total pixels in one frame at <see cref="Width"/> × <see cref="Height"/>.</summary>
    public long PixelCount
    {
        // Widened to long before multiplying so large dimensions cannot overflow int; 3840 × 2160
        // gives 8,294,400.
        get => (long)Width * Height;
    }

    /// <summary>
    /// Whether the wire bytes are compressed (MJPG/H264) rather than raw samples.
    /// </summary>
    public bool IsCompressed => VideoSubtypes.IsCompressed(Subtype);
    /// <summary>Whether the stream's subtype is one the renderer recognises.</summary>
    public bool IsRenderable => VideoSubtypes.IsRenderable(Subtype);

    public override string ToString()
    {
        // Invariant culture keeps the frame rate's formatting stable regardless of the user's
        // locale; the subtype is named from the raw GUID so unclassified formats still show
        // something specific.
        return string.Create(CultureInfo.InvariantCulture, $"{Width}×{Height} @ {FrameRate} · {VideoSubtypes.GetDisplayName(SubtypeGuid)}");
    }
}
