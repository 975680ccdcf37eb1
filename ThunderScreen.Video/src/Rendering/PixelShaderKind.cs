/*
 * Names three pixel-shader variants after NV12, YUY2 and RGB input.
 */
namespace ThunderScreen.Video.Rendering;

internal enum PixelShaderKind
{
    Nv12 = 0,

    Yuy2 = 1,

    Rgb = 2,
}
