using System.Runtime.InteropServices;

namespace ThunderScreen.Video.Rendering;

/// <summary>
/// Pixel-shader constant buffer: three colour-matrix rows, the source UV rectangle and the
/// source dimensions with their reciprocals. Five float4s, 80 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ShaderParams
{
    public float R0;

    public float R1;

    public float R2;

    public float R3;

    public float G0;

    public float G1;

    public float G2;

    public float G3;

    public float B0;

    public float B1;

    public float B2;

    public float B3;

    /// <summary>
    /// UV fields are in normalised texture space.
    /// </summary>
    public float UvX;

    public float UvY;

    public float UvWidth;

    public float UvHeight;

    public float SrcWidth;

    public float SrcHeight;

    /// <summary>
    /// Reciprocals are precomputed so the shader multiplies instead of dividing; for a 1920-wide
    /// source this is about 0.000521.
    /// </summary>
    public float InvSrcWidth;

    public float InvSrcHeight;
}
