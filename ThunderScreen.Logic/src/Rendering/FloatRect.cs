using System.Globalization;

namespace ThunderScreen.Logic.Rendering;

/// <summary>
/// A floating-point rectangle on the render target's destination pixels — or, for SOURCE UV
/// rectangles, on its unit square — in both dimensions.
/// </summary>
/// <remarks>
/// <para>
/// Generic on purpose: it carries no GPU type, so the scaling math is testable and the feature can
/// pick the GPU interop type at the edge.
/// </para>
/// <para>
/// Lives here rather than in a graphics assembly deliberately. The consumer of this type is
/// <see cref="ScalingCalculator"/>, which is pure logic that the test project references, and it
/// keeps that logic free of any graphics dependency.
/// </para>
/// </remarks>
/// <param name="X">Left edge.</param>
/// <param name="Y">Top edge.</param>
/// <param name="Width">Width.</param>
/// <param name="Height">Height.</param>
public readonly record struct FloatRect(float X, float Y, float Width, float Height)
{
    /// <summary>The full unit square — every part of a source.</summary>
    public static FloatRect UnitSquare { get; } = new(0f, 0f, 1f, 1f);

    /// <inheritdoc/>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({X:0.###},{Y:0.###} {Width:0.###}×{Height:0.###})");
}
