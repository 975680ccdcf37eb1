using System.Runtime.InteropServices;

namespace ThunderScreen.Logic.Video;

/// <summary>
/// Well-known Media Foundation video subtypes - FourCCs that Windows treats as
/// globally-unique identifiers - and the lookups built on them.
/// </summary>
public static partial class VideoSubtypes
{
    public static readonly Guid Nv12 = FromFourCc("NV12");
    public static readonly Guid Yuy2 = FromFourCc("YUY2");
    public static readonly Guid Mjpg = FromFourCc("MJPG");
    public static readonly Guid H264 = FromFourCc("H264");
    public static readonly Guid Rgb32 = FromFormatCode(D3DFmtRgb32);
    public static readonly Guid Argb32 = FromFormatCode(D3DFmtArgb32);

    // DirectX format codes for the uncompressed RGB subtypes.
    private const uint D3DFmtRgb24 = 20;
    private const uint D3DFmtArgb32 = 21;
    private const uint D3DFmtRgb32 = 22;

    /// <summary>
    /// A video media subtype built from a DirectX format code, which is also the way
    /// Media Foundation builds these GUIDs: the code takes the first <see cref="Guid"/>
    /// field, followed by MF's fixed suffix.
    /// </summary>
    public static Guid FromFormatCode(uint code)
    {
        // Only the first field varies; the remaining fields are the fixed suffix shared by every
        // subtype built here, so equality comparisons depend on it being exact.
        return new Guid(code, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
    }

    /// <summary>A FourCC-based video media subtype, the way MF builds the well-known <c>MFVideoFormat_*</c> GUIDs.</summary>
    /// <exception cref="ArgumentException">The code isn't exactly four characters.</exception>
    public static Guid FromFourCc(string fourCc)
    {
        ArgumentNullException.ThrowIfNull(fourCc);
        // Checked before packing because each character fills exactly one byte of the 32-bit code;
        // shorter or longer strings would silently produce a different GUID.
        if (fourCc.Length != 4)
        {
            throw new ArgumentException("A FourCC code must have exactly 4 characters.", nameof(fourCc));
        }

        // FourCC "NV12" maps to the first field of MFVideoFormat_NV12's GUID.
        uint value = (uint)fourCc[0] | ((uint)fourCc[1] << 8) | ((uint)fourCc[2] << 16) | ((uint)fourCc[3] << 24);
        return FromFormatCode(value);
    }

    /// <summary>Classifies a media subtype into the renderer's equivalence classes.</summary>
    public static VideoSubtype FromGuid(Guid subtype)
    {
        // Anything not matched, including RGB24, classifies as Other, which IsRenderable then
        // rejects.
        return subtype == Nv12 ? VideoSubtype.Nv12
            : subtype == Yuy2 ? VideoSubtype.Yuy2
            : subtype == Rgb32 ? VideoSubtype.Rgb32
            : subtype == Argb32 ? VideoSubtype.Argb32
            : subtype == Mjpg ? VideoSubtype.Mjpg
            : subtype == H264 ? VideoSubtype.H264
            : VideoSubtype.Other;
    }

    /// <summary>Whether the content is compressed.</summary>
    public static bool IsCompressed(VideoSubtype subtype)
    {
        return subtype is VideoSubtype.Mjpg or VideoSubtype.H264;
    }

    /// <summary>Whether the content can be drawn directly by the renderer.</summary>
    public static bool IsRenderable(VideoSubtype subtype)
    {
        // Compressed subtypes count as renderable here, so callers wanting raw samples must also
        // check IsCompressed.
        return subtype != VideoSubtype.Other;
    }
}
