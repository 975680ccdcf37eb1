using ThunderScreen.Logic.Video;

namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Device-specific negotiation choices. Fourcc + width + height + fps are stored
/// together precisely so reconnects never assume the same mode works.
/// </summary>
public sealed record FormatSettings
{
    /// <summary>
    /// A mode counts as manual only when Mode is Manual and both width and height are positive;
    /// otherwise negotiation is automatic.
    /// </summary>
    public FormatMode Mode { get; init; } = FormatMode.Automatic;
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Frame rate is a fraction, e.g. 60000/1001 gives about 59.94 fps; a zero denominator has no
    /// meaningful rate.
    /// </summary>
    public uint FpsNumerator { get; init; }
    /// <summary>
    /// Denominator defaults to 1 so a bare numerator such as 60 reads as 60/1 fps, not as a zero
    /// denominator.
    /// </summary>
    public uint FpsDenominator { get; init; } = 1;
    public VideoSubtype Subtype { get; init; }

    /// <summary>Convert to the negotiation request (automatic unless a complete manual mode is stored).</summary>
    public FormatRequest ToRequest()
    {
        // FpsNumerator is not checked here, so a manual mode with a zero numerator is still passed
        // on as a manual request.
        if (Mode != FormatMode.Manual || Width <= 0 || Height <= 0)
        {
            return FormatRequest.Automatic;
        }

        return FormatRequest.ManualFormat(
            Width, Height, new FrameRate(FpsNumerator, FpsDenominator), Subtype);
    }
}
