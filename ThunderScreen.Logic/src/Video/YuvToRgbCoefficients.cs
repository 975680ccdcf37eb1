using System.Numerics;

namespace ThunderScreen.Logic.Video;

/// <summary>
/// The linear transform from normalised (Y′, Cb, Cr) to normalised (R, G, B):
/// three rows of four coefficients, the fourth of each row being the per-channel
/// offset that restores a limited-range picture's black level.
/// </summary>
public readonly record struct YuvToRgbCoefficients(float R0, float R1, float R2, float R3, float G0, float G1, float G2, float G3, float B0, float B1, float B2, float B3)
{
    /// <summary>
    /// The luma weights (Kr, Kb) of a matrix. Matrices not listed fall back to
    /// BT.709's weights.
    /// </summary>
    public static (double Kr, double Kb) Weights(ColorMatrix matrix)
    {
        return matrix switch
        {
            ColorMatrix.Bt601 => (0.299, 0.114),
            ColorMatrix.Smpte240M => (0.212, 0.087),
            ColorMatrix.Bt2020_10 or ColorMatrix.Bt2020_12 => (0.2627, 0.0593),
            _ => (0.2126, 0.0722),
        };
    }

    /// <summary>
    /// Expands the standard weighted YUV→RGB relation, folding a limited-range
    /// picture's 16–235 luma and 16–240 chroma excursions into the transform so the
    /// shader sees nominally 0–1 values either way.
    /// </summary>
    /// <remarks>
    /// Luma's 16–235 → 0–1 stretch is 255/219; the subtraction uses the 16/255
    /// black-level shift. Chroma's 16–240 excursion uses 255/224, centred on 128/255.
    /// </remarks>
    public static YuvToRgbCoefficients Compute(ColorMatrix matrix, ColorRange range)
    {
        (double kr, double kb) = Weights(matrix);
        double kg = 1 - kr - kb;
        bool limited = range != ColorRange.Full;
        double lumaScale = limited ? 255.0 / 219.0 : 1;
        // With limited range, Y = 16/255 maps to 0 and Y = 235/255 maps to 1.
        double lumaOffset = limited ? -16.0 / 255.0 * lumaScale : 0;
        double chromaScale = limited ? 255.0 / 224.0 : 1;
        // Unlike luma, chroma is always re-centred: Cb and Cr are signed around 128/255 even in
        // full range.
        double chromaOffset = -128.0 / 255.0 * chromaScale;

        // From R = Y + 2(1 − Kr)·Cr; with BT.709 weights rCr is 1.5748.
        double rCr = 2 * (1 - kr);
        // Green is solved from Y = Kr·R + Kg·G + Kb·B; with BT.709, gCb ≈ −0.1873 and gCr ≈
        // −0.4681.
        double gCb = -2 * (1 - kb) * kb / kg;
        double gCr = -2 * (1 - kr) * kr / kg;
        double bCb = 2 * (1 - kb);

        // Each row's fourth term folds both offsets through that row's coefficients, so Apply
        // needs no separate subtraction step; row order must match ToArray and the shader's
        // layout.
        return new YuvToRgbCoefficients(
            (float)lumaScale, 0, (float)(rCr * chromaScale), (float)(lumaOffset + rCr * chromaOffset),
            (float)lumaScale, (float)(gCb * chromaScale), (float)(gCr * chromaScale), (float)(lumaOffset + (gCb + gCr) * chromaOffset),
            (float)lumaScale, (float)(bCb * chromaScale), 0, (float)(lumaOffset + bCb * chromaOffset));
    }

    /// <summary>Applies the transform on the CPU.</summary>
    public (double R, double G, double B) Apply(double y, double cb, double cr)
    {
        return (R0 * y + R1 * cb + R2 * cr + R3, G0 * y + G1 * cb + G2 * cr + G3, B0 * y + B1 * cb + B2 * cr + B3);
    }

    /// <summary>The twelve coefficients in row order.</summary>
    public float[] ToArray()
    {
        return [R0, R1, R2, R3, G0, G1, G2, G3, B0, B1, B2, B3];
    }
}
