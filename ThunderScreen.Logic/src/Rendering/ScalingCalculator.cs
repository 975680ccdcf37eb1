namespace ThunderScreen.Logic.Rendering;

/// <summary>
/// Computes the destination rectangle — and, when the source must be cropped, the part of it shown —
/// for each scaling mode, for both the fullscreen output and the small preview circle, which share
/// this one calculation by passing their own target size.
/// </summary>
/// <remarks>
/// Pure and standalone: plain numbers in, plain numbers out, nothing below it on the dependency
/// graph. That is what lets it be tested exhaustively — every mode, several aspect-ratio
/// combinations both directions, odd sizes — and it is the module with the most directly
/// checkable correctness requirements.
/// </remarks>
public static class ScalingCalculator
{
    /// <summary>Computes placement for one frame.</summary>
    /// <param name="sourceWidth">Source width in pixels.</param>
    /// <param name="sourceHeight">Source height in pixels.</param>
    /// <param name="destinationWidth">Destination width in pixels.</param>
    /// <param name="destinationHeight">Destination height in pixels.</param>
    /// <param name="mode">Scaling mode.</param>
    /// <param name="pixelAspectNumerator">Source pixel-aspect numerator; together with the denominator it forms a square-pixel ratio instead of assuming square source pixels.</param>
    /// <param name="pixelAspectDenominator">Source pixel-aspect denominator; <c>1 : 1</c> when either operand is zero, so an unknown ratio assumes square pixels rather than dividing by zero.</param>
    public static ScaledPlacement Compute(
        int sourceWidth,
        int sourceHeight,
        int destinationWidth,
        int destinationHeight,
        ScalingMode mode,
        uint pixelAspectNumerator = 1,
        uint pixelAspectDenominator = 1)
    {
        // Any non-positive dimension returns an empty destination with the full source;
        // ScaledPlacement.IsEmpty lets callers skip drawing.
        if (sourceWidth <= 0 || sourceHeight <= 0 || destinationWidth <= 0 || destinationHeight <= 0)
        {
            // Empty rather than asserting: a torn-down target mid-resize is a valid transient.
            return new ScaledPlacement(new FloatRect(0, 0, 0, 0), FloatRect.UnitSquare);
        }

        // Displayed aspect, accounting for rectangular source pixels.
        var par = pixelAspectNumerator == 0 || pixelAspectDenominator == 0
            ? 1.0
            : (double)pixelAspectNumerator / pixelAspectDenominator;

        // Only the width is scaled by the pixel aspect. Example: 720×576 at 16:15 displays as
        // 768×576.
        var sourceDisplayWidth = sourceWidth * par;
        var sourceDisplayHeight = (double)sourceHeight;
        var destinationW = (double)destinationWidth;
        var destinationH = (double)destinationHeight;

        switch (mode)
        {
            case ScalingMode.Stretch:
                // Deliberately distorts; that is the mode's documented meaning.
                return new ScaledPlacement(
                    new FloatRect(0, 0, destinationWidth, destinationHeight),
                    FloatRect.UnitSquare);

            // Fill scales by the larger ratio, so one axis fits exactly and the other overflows
            // and is cropped evenly from both sides of the source.
            case ScalingMode.Fill:
                {
                    // Scale to cover, then crop the overflowing axis from the source.
                    var cover = Math.Max(destinationW / sourceDisplayWidth, destinationH / sourceDisplayHeight);

                    // On the fitted axis this evaluates to about 1; Min stops rounding from
                    // pushing it past the full source. Example: a 1920×1080 source on a 1080×1080
                    // target keeps U = 0.5625, starting at 0.21875.
                    var visibleU = Math.Min(1.0, destinationW / (sourceDisplayWidth * cover));
                    var visibleV = Math.Min(1.0, destinationH / (sourceDisplayHeight * cover));

                    var sourceUv = new FloatRect(
                        (float)((1 - visibleU) / 2),
                        (float)((1 - visibleV) / 2),
                        (float)visibleU,
                        (float)visibleV);

                    return new ScaledPlacement(
                        new FloatRect(0, 0, destinationWidth, destinationHeight),
                        sourceUv);
                }

            // Pixel aspect is ignored here on purpose, because one stored source pixel maps to
            // exactly one target pixel.
            case ScalingMode.PixelExact:
                {
                    // One source pixel is one output pixel, centred. Whatever overflows either
                    // target dimension is cropped from the source rather than scaled, so the
                    // result is never blurred or distorted.
                    var visibleSourceWidth = Math.Min(sourceWidth, destinationWidth);
                    // Whichever side is smaller limits the visible region; the same count is used
                    // on the target and in the source.
                    var visibleSourceHeight = Math.Min(sourceHeight, destinationHeight);

                    // Integer division centres the image, putting any odd leftover pixel on the
                    // right or bottom.
                    var left = (destinationWidth - visibleSourceWidth) / 2;
                    var top = (destinationHeight - visibleSourceHeight) / 2;

                    var sourceLeft = (sourceWidth - visibleSourceWidth) / 2;
                    var sourceTop = (sourceHeight - visibleSourceHeight) / 2;

                    var sourceUv = new FloatRect(
                        (float)sourceLeft / sourceWidth,
                        (float)sourceTop / sourceHeight,
                        (float)visibleSourceWidth / sourceWidth,
                        (float)visibleSourceHeight / sourceHeight);

                    return new ScaledPlacement(
                        new FloatRect(left, top, visibleSourceWidth, visibleSourceHeight),
                        sourceUv);
                }

            // Every other mode letterboxes or pillarboxes: the scale uses the smaller ratio so the
            // whole source fits inside the target.
            default:
                {
                    var factor = Math.Min(destinationW / sourceDisplayWidth, destinationH / sourceDisplayHeight);

                    // Max(1, …) keeps an extreme aspect ratio from collapsing to zero pixels; the
                    // Min that follows keeps rounding within the target.
                    var width = Math.Max(1, (int)Math.Round(sourceDisplayWidth * factor));
                    var height = Math.Max(1, (int)Math.Round(sourceDisplayHeight * factor));

                    // Never request more than the target holds.
                    width = Math.Min(width, destinationWidth);
                    height = Math.Min(height, destinationHeight);

                    // Integer division keeps the origin on whole pixels. Example: a 1440-wide
                    // image on a 1920-wide target starts at 240.
                    var originX = (destinationWidth - width) / 2;
                    var originY = (destinationHeight - height) / 2;

                    return new ScaledPlacement(
                        new FloatRect(originX, originY, width, height),
                        FloatRect.UnitSquare);
                }
        }
    }
}
