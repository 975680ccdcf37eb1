namespace ThunderScreen.Logic.Video;

public static partial class VideoSubtypes
{
    /// <summary>
    /// Short name for logs, pickers and diagnostics: the well-known names first, then the FourCC
    /// text of any GUID built on MF's fixed suffix, else the GUID itself.
    /// </summary>
    public static string GetDisplayName(Guid subtype)
    {
        if (subtype == Nv12) return "NV12";
        if (subtype == Yuy2) return "YUY2";
        if (subtype == Mjpg) return "MJPG";
        if (subtype == H264) return "H264";
        if (subtype == Rgb32) return "RGB32";
        if (subtype == Argb32) return "ARGB32";

        var bytes = subtype.ToByteArray();
        var code = BitConverter.ToUInt32(bytes, 0);
        if (FromFormatCode(code) == subtype && bytes[..4].All(b => b is >= 0x20 and < 0x7F))
        {
            return new string(bytes[..4].Select(b => (char)b).ToArray());
        }

        return subtype.ToString("B");
    }
}
