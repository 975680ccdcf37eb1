using ThunderScreen.Logic.Video;

namespace ThunderScreen.Logic.Settings;

public record FormatSettings
{
    public FormatMode Mode { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Frame rate is a fraction, e.g. 60000/1001 gives about 59.94 fps; a zero denominator has no
    /// meaningful rate.
    /// </summary>
    public uint FpsNumerator { get; init; }
    public uint FpsDenominator { get; init; }
    public VideoSubtype Subtype { get; init; }
}
