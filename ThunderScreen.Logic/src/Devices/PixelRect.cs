using System.Globalization;

namespace ThunderScreen.Logic.Devices;

/// <summary>
///   Represents a rectangle in integer pixel coordinates.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    ///   Creates a rectangle from inclusive-exclusive edge pairs.
    /// </summary>
    /// <param name="left">
    ///   Left edge.
    /// </param>
    /// <param name="top">
    ///   Top edge.
    /// </param>
    /// <param name="right">
    ///   Right edge.
    /// </param>
    /// <param name="bottom">
    ///   Bottom edge.
    /// </param>
    /// <returns>
    ///   A pixel rectangle.
    /// </returns>
    public static PixelRect FromEdges(int left, int top, int right, int bottom)
    {
        // Right and bottom are exclusive, so edges (100,50,300,150) give width 200 and height 100;
        // reversed edges yield negative sizes.
        return new PixelRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    ///   Returns a terse display-friendly rectangle representation.
    /// </summary>
    /// <returns>
    ///   A terse display-friendly rectangle representation.
    /// </returns>
    public override string ToString()
    {
        // Formats with the invariant culture so the numbers never get culture-specific digit
        // grouping or separators; e.g. a 1920 by 1080 rectangle at (-1920,0) reads "1920×1080 at
        // (-1920,0)".
        return string.Create(CultureInfo.InvariantCulture, $"{Width}×{Height} at ({X},{Y})");
    }
}
