/*
 * Tests several pieces. ScalingCalculator places a source inside a target for each ScalingMode,
 * returning a destination rectangle in target pixels and a source rectangle in 0–1 UV.
 * DelaySchedule is a fixed ring of frame arrival times that hands back a frame once its delay has
 * elapsed. LiveVideoSettings clamps the video delay and versions it. ColorSpaceResolver chooses
 * matrix and range with a reason text. YuvToRgbCoefficients applies the resulting conversion.
 */
using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Tests;

public class RenderingTests
{
    [Fact]
    public void ScalingCalculator_FitLetterboxesAndPillarboxesCentred()
    {
        // 1920×1080 in 1920×1200 keeps full width, with (1200 − 1080) / 2 = 60 rows above and
        // below. 1440×1080 in 1920×1080 gets (1920 − 1440) / 2 = 240 columns on each side.
        Assert.Equal(new ScaledPlacement(new FloatRect(0, 60, 1920, 1080), FloatRect.UnitSquare),
            ScalingCalculator.Compute(1920, 1080, 1920, 1200, ScalingMode.Fit));
        Assert.Equal(new FloatRect(240, 0, 1440, 1080),
            ScalingCalculator.Compute(1440, 1080, 1920, 1080, ScalingMode.Fit).Destination);
        // With a 16/15 pixel aspect, 720 wide displays as 720 × 16 / 15 = 768, which exactly fills
        // 768×576.
        Assert.Equal(new FloatRect(0, 0, 768, 576),
            ScalingCalculator.Compute(720, 576, 768, 576, ScalingMode.Fit, 16, 15).Destination);
        // A zero target size gives an empty placement.
        Assert.True(ScalingCalculator.Compute(1920, 1080, 0, 1080, ScalingMode.Fit).IsEmpty);
    }

    [Fact]
    public void ScalingCalculator_FillCropsTheOverflowingAxisEvenly()
    {
        // 1920×1080 into 1080×1080 scales to height and shows 1080/1920 = 0.5625 of the width,
        // starting at (1 − 0.5625) / 2 = 0.21875. For the tall source the visible fraction is
        // 1080² / 1920² = 0.31640625, offset 0.341796875.
        var wide = ScalingCalculator.Compute(1920, 1080, 1080, 1080, ScalingMode.Fill);
        var tall = ScalingCalculator.Compute(1080, 1920, 1920, 1080, ScalingMode.Fill);

        Assert.Equal(new ScaledPlacement(new FloatRect(0, 0, 1080, 1080), new FloatRect(0.21875f, 0, 0.5625f, 1)), wide);
        Assert.Equal(new FloatRect(0, 0.341796875f, 1, 0.31640625f), tall.SourceUv);
    }

    /// <summary>
    /// Stretch ignores aspect ratio entirely.
    /// </summary>
    [Fact]
    public void ScalingCalculator_StretchFillsTheTargetWithTheWholeSource()
        => Assert.Equal(new ScaledPlacement(new FloatRect(0, 0, 1920, 1200), FloatRect.UnitSquare),
            ScalingCalculator.Compute(1280, 720, 1920, 1200, ScalingMode.Stretch));

    [Fact]
    public void ScalingCalculator_PixelExactCentresSmallSourcesAndCropsLargeOnes()
    {
        // PixelExact keeps one source pixel per target pixel: 1280×720 is centred at (320, 180).
        // 3840×2160 shows the middle half, UV 0.25–0.75. The 16/15 pixel aspect is not applied in
        // this mode.
        Assert.Equal(new ScaledPlacement(new FloatRect(320, 180, 1280, 720), FloatRect.UnitSquare),
            ScalingCalculator.Compute(1280, 720, 1920, 1080, ScalingMode.PixelExact));
        Assert.Equal(new ScaledPlacement(new FloatRect(0, 0, 1920, 1080), new FloatRect(0.25f, 0.25f, 0.5f, 0.5f)),
            ScalingCalculator.Compute(3840, 2160, 1920, 1080, ScalingMode.PixelExact, 16, 15));
    }

    [Fact]
    public void DelaySchedule_HoldsFramesBackAndReleasesEachWhenDue()
    {
        const long delay = 150;
        // Capacity for these arguments is 20 slots. Frames arrive at 0, 100 and 200, and each is
        // released at arrival + 150.
        var schedule = new DelaySchedule(DelaySchedule.SlotsFor(300, 60));
        var slot0 = schedule.Push(0);
        var slot1 = schedule.Push(100);
        schedule.Push(200);

        // At 100 nothing is due yet, so TakeDue returns −1, and the next is 150 − 100 = 50 ticks
        // away.
        Assert.Equal(-1, schedule.TakeDue(100, delay));
        Assert.Equal(50, schedule.TicksUntilNextDue(100, delay));
        Assert.Equal(slot0, schedule.TakeDue(150, delay));
        Assert.Equal(0, schedule.ArrivalOf(slot0));
        // At 200 the second frame (100 + 150 = 250) is not due. At 260 it is, and the third is due
        // at 350, 90 ticks later.
        Assert.Equal(-1, schedule.TakeDue(200, delay));
        Assert.Equal(slot1, schedule.TakeDue(260, delay));
        Assert.Equal(90, schedule.TicksUntilNextDue(260, delay));
        Assert.NotEqual(-1, schedule.TakeDue(1000, delay));
        // With every frame taken, there is no next due time, so the result is null.
        Assert.Null(schedule.TicksUntilNextDue(1000, delay));
        Assert.Equal(0, schedule.Overwritten);
        Assert.Equal(20, schedule.Capacity);
    }

    [Fact]
    public void DelaySchedule_SkipsOlderDueFramesAndCountsOverwrittenOnes()
    {
        var schedule = new DelaySchedule(2);
        schedule.Push(0);
        var newest = schedule.Push(10);

        // At 100 both frames are due. TakeDue returns the newest and drops the older, leaving
        // nothing for the next call.
        Assert.Equal(newest, schedule.TakeDue(100, 50));
        Assert.Equal(-1, schedule.TakeDue(200, 50));

        // Three pushes into two slots overwrite one frame that was never taken.
        schedule.Push(20);
        schedule.Push(30);
        schedule.Push(40);
        Assert.Equal(1, schedule.Overwritten);
    }

    [Fact]
    public void LiveVideoSettings_VideoDelayForNegativeOffsetsIsClampedAndBumpsTheVersionOnChangeOnly()
    {
        // VideoDelayMs is clamped to 0–300. Version rises by one only when the stored value
        // changes, including when a clamped value differs.
        var live = new LiveVideoSettings();

        live.VideoDelayMs = 40;
        var version = live.Version;
        live.VideoDelayMs = 40;
        Assert.Equal(version, live.Version);
        live.VideoDelayMs = 900;
        Assert.Equal(300, live.VideoDelayMs);
        Assert.Equal(version + 1, live.Version);
        live.VideoDelayMs = -5;
        Assert.Equal(0, live.VideoDelayMs);
    }

    /// <summary>
    /// With Auto, an undeclared matrix follows height (1080 → BT.709, 576 → BT.601). A declared
    /// BT.601 is overridden on 720-line video but kept at 480. Manual settings always win. The
    /// reason text is the matrix part, then "; ", then the range part.
    /// </summary>
    [Theory]
    [InlineData(1080, ColorMatrix.Unknown, ColorMatrixSetting.Auto, ColorMatrix.Bt709, "matrix: undeclared, HD → BT.709")]
    [InlineData(576, ColorMatrix.Unknown, ColorMatrixSetting.Auto, ColorMatrix.Bt601, "matrix: undeclared, SD → BT.601")]
    [InlineData(720, ColorMatrix.Bt601, ColorMatrixSetting.Auto, ColorMatrix.Bt709, "matrix: device declares BT.601 on HD (UVC default), using BT.709")]
    [InlineData(480, ColorMatrix.Bt601, ColorMatrixSetting.Auto, ColorMatrix.Bt601, "matrix: declared by device")]
    [InlineData(1080, ColorMatrix.Bt709, ColorMatrixSetting.Bt601, ColorMatrix.Bt601, "matrix: manual BT.601")]
    [InlineData(480, ColorMatrix.Bt601, ColorMatrixSetting.Bt709, ColorMatrix.Bt709, "matrix: manual BT.709")]
    public void ColorSpaceResolver_Matrix(int height, ColorMatrix declared, ColorMatrixSetting setting, ColorMatrix expected, string reason)
    {
        var format = new VideoFormat(1, height, FrameRate.FromInteger(60), VideoSubtype.Nv12, Guid.Empty) { Matrix = declared };

        var resolved = ColorSpaceResolver.Resolve(format, setting, ColorRangeSetting.Auto);

        Assert.Equal(expected, resolved.Matrix);
        Assert.StartsWith(reason + "; ", resolved.Reason);
    }

    /// <summary>
    /// With Auto, an undeclared range becomes limited and a declared range is kept. Manual settings
    /// override it. Describe prints matrix and range joined by " · ".
    /// </summary>
    [Theory]
    [InlineData(ColorRange.Unknown, ColorRangeSetting.Auto, ColorRange.Limited, "range: undeclared → limited")]
    [InlineData(ColorRange.Full, ColorRangeSetting.Auto, ColorRange.Full, "range: declared full")]
    [InlineData(ColorRange.Limited, ColorRangeSetting.Auto, ColorRange.Limited, "range: declared limited")]
    [InlineData(ColorRange.Limited, ColorRangeSetting.Full, ColorRange.Full, "range: manual full")]
    [InlineData(ColorRange.Full, ColorRangeSetting.Limited, ColorRange.Limited, "range: manual limited")]
    public void ColorSpaceResolver_Range(ColorRange declared, ColorRangeSetting setting, ColorRange expected, string reason)
    {
        var format = new VideoFormat(1920, 1080, FrameRate.FromInteger(60), VideoSubtype.Nv12, Guid.Empty) { Range = declared };

        var resolved = ColorSpaceResolver.Resolve(format, ColorMatrixSetting.Auto, setting);

        Assert.Equal(expected, resolved.Range);
        Assert.EndsWith("; " + reason, resolved.Reason);
        Assert.Equal(expected == ColorRange.Full ? "BT.709 · Full" : "BT.709 · Limited", resolved.Describe());
    }

    [Fact]
    public void YuvToRgbCoefficients_Bt709LimitedMapsBlackWhiteAndRed()
    {
        // In limited range, luma code 16 is black and 235 is white when both chroma values sit at
        // the 128 midpoint.
        var coefficients = YuvToRgbCoefficients.Compute(ColorMatrix.Bt709, ColorRange.Limited);
        const double mid = 128 / 255.0;

        AssertRgb((0, 0, 0), coefficients.Apply(16 / 255.0, mid, mid));
        AssertRgb((1, 1, 1), coefficients.Apply(235 / 255.0, mid, mid));

        // Pure red: Y' = Kr, Pb = -Kr / (2(1 - Kb)), Pr = 0.5, in the 16–235 / 16–240 code ranges.
        var y = (16 + 219 * 0.2126) / 255;
        var cb = mid + 224 * (-0.2126 / (2 * (1 - 0.0722))) / 255;
        var cr = mid + 224 * 0.5 / 255;
        AssertRgb((1, 0, 0), coefficients.Apply(y, cb, cr));

        // In full range, Y = 1 with centred chroma is white.
        AssertRgb((1, 1, 1), YuvToRgbCoefficients.Compute(ColorMatrix.Bt709, ColorRange.Full).Apply(1, mid, mid));
    }

    /// <summary>
    /// Compares each channel to four decimal places, which absorbs floating-point rounding.
    /// </summary>
    private static void AssertRgb((double R, double G, double B) expected, (double R, double G, double B) actual)
    {
        Assert.Equal(expected.R, actual.R, 4);
        Assert.Equal(expected.G, actual.G, 4);
        Assert.Equal(expected.B, actual.B, 4);
    }
}
