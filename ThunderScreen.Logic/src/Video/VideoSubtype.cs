/*
 * Names format selection modes and video subtypes; Automatic and Other are defaults.
 */
namespace ThunderScreen.Logic.Video;

public enum FormatMode
{
    Automatic,
    Manual
}

public enum VideoSubtype
{
    Other,
    Nv12,
    Yuy2,
    Rgb32,
    Argb32,
    Mjpg,
    H264
}
