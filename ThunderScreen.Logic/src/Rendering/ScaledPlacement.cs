namespace ThunderScreen.Logic.Rendering;

/// <summary>The destination rectangle on the target plus the portion of the source to draw there.</summary>
/// <remarks>
/// Generic on purpose: the calculator works over plain numbers so tests can run without a graphics
/// device, and the feature picks the GPU interop type at the edge.
/// </remarks>
public readonly record struct ScaledPlacement(FloatRect Destination, FloatRect SourceUv)
{
    /// <summary>True when nothing would be drawn — a zero-width or zero-height destination.</summary>
    public bool IsEmpty => Destination.Width <= 0f || Destination.Height <= 0f;
}
