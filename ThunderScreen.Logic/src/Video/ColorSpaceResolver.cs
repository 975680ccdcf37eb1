namespace ThunderScreen.Logic.Video;

/// <summary>
/// Combines the colour space the driver declares with the user's choice. Pure:
/// takes the format and the choice, returns the effective space and the reasoning.
///
/// The reasoning tells the whole path — "matrix declared" is not the same thing as
/// "not declared, inferred from height". That way the UI never calls "BT.709" declared
/// when, in fact, it was left to a guess.
/// </summary>
public static class ColorSpaceResolver
{
    /// <summary>
    /// Threshold from which a signal is treated as HD: 720 lines, that is, 720p.
    /// </summary>
    public const int HdMinHeight = 720;

    /// <summary>Resolves the effective space, with the reasoning for each decision.</summary>
    public static EffectiveColorSpace Resolve(VideoFormat format, ColorMatrixSetting matrixSetting, ColorRangeSetting rangeSetting)
    {
        // Manual matrix and range settings override whatever the driver declares. In automatic
        // mode, the reason text records which path was taken.
        ArgumentNullException.ThrowIfNull(format);

        // Height 720 counts as HD, and 719 counts as SD. Width plays no part.
        var hd = format.Height >= HdMinHeight;

        // This never yields Unspecified, because an undeclared matrix is always replaced by a
        // guess based on height.
        var (matrix, matrixReason) = matrixSetting switch
        {
            ColorMatrixSetting.Bt709 => (ColorMatrix.Bt709, "matrix: manual BT.709"),
            ColorMatrixSetting.Bt601 => (ColorMatrix.Bt601, "matrix: manual BT.601"),

            // Automatic: with no declaration, infer from the height; BT.601 declared on HD is treated
            // as BT.709; any other declaration is respected.
            _ => format.Matrix switch
            {
                ColorMatrix.Unknown => hd
                    ? (ColorMatrix.Bt709, "matrix: undeclared, HD → BT.709")
                    : (ColorMatrix.Bt601, "matrix: undeclared, SD → BT.601"),
                ColorMatrix.Bt601 when hd => (ColorMatrix.Bt709, "matrix: device declares BT.601 on HD (UVC default), using BT.709"),
                var declared => (declared, "matrix: declared by device"),
            },
        };

        // Any declared range other than Full or Limited falls to Limited, the same as an
        // undeclared one.
        var (range, rangeReason) = rangeSetting switch
        {
            ColorRangeSetting.Limited => (ColorRange.Limited, "range: manual limited"),
            ColorRangeSetting.Full => (ColorRange.Full, "range: manual full"),
            _ => format.Range switch
            {
                ColorRange.Full => (ColorRange.Full, "range: declared full"),
                ColorRange.Limited => (ColorRange.Limited, "range: declared limited"),
                _ => (ColorRange.Limited, "range: undeclared → limited"),
            },
        };

        // Example: "matrix: undeclared, HD → BT.709; range: undeclared → limited".
        return new EffectiveColorSpace(matrix, range, $"{matrixReason}; {rangeReason}");
    }
}

/// <summary>The effective colour space and the path that produced that choice.</summary>
public readonly record struct EffectiveColorSpace(ColorMatrix Matrix, ColorRange Range, string Reason)
{
    /// <summary>Short form, for the UI. Examples: "BT.709 · Limited".</summary>
    public string Describe()
    {
        // Matrices without a label here show as "?".
        var matrix = Matrix switch
        {
            ColorMatrix.Bt709 => "BT.709",
            ColorMatrix.Bt601 => "BT.601",
            ColorMatrix.Bt2020_10 or ColorMatrix.Bt2020_12 => "BT.2020",
            ColorMatrix.Smpte240M => "SMPTE 240M",
            _ => "?",
        };

        // Every range other than Full is shown as "Limited".
        return $"{matrix} · {(Range == ColorRange.Full ? "Full" : "Limited")}";
    }
}
