/*
 * Tests FormatSelector and FrameRate. Automatic selection skips formats that cannot be rendered or
 * have no valid rate, then ranks the rest by rate, size and subtype. An NV12 mode that looks
 * decoded from MJPG is ranked below YUY2. A manual request looks for the exact mode and otherwise
 * falls back to the automatic pick, flagging the fallback. FrameRate is a rational value whose
 * equality, ordering and text follow its numeric value.
 */
using System.Globalization;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Tests;

public class FormatTests
{
    /// <summary>
    /// Builds a format with a whole-number rate and an empty Guid, with an optional declared colour
    /// range.
    /// </summary>
    private static VideoFormat Format(int width, int height, uint fps, VideoSubtype subtype, ColorRange range = ColorRange.Unknown)
        => new(width, height, FrameRate.FromInteger(fps), subtype, Guid.Empty) { Range = range };

    [Fact]
    public void SelectAutomatic_PicksFastestThenLargestRenderableAndPrefersRawOverCompressed()
    {
        var unrenderable = Format(3840, 2160, 120, VideoSubtype.Other);
        var mjpg4K = Format(3840, 2160, 60, VideoSubtype.Mjpg);
        var raw1080 = Format(1920, 1080, 60, VideoSubtype.Nv12);
        var raw720 = Format(1280, 720, 60, VideoSubtype.Yuy2);
        var slowRaw4K = Format(3840, 2160, 30, VideoSubtype.Nv12);

        // The 120 fps Other format is skipped as unrenderable, and the 30 fps 4K loses on rate.
        // Among the 60 fps modes, 1080p NV12 beats 4K MJPG. Without it, 4K MJPG beats 720p YUY2,
        // so the raw preference does not outweigh every size gap.
        Assert.Same(raw1080, FormatSelector.SelectAutomatic([unrenderable, raw720, slowRaw4K, mjpg4K, raw1080]));
        Assert.Same(mjpg4K, FormatSelector.SelectAutomatic([unrenderable, raw720, slowRaw4K, mjpg4K]));
        // At equal size and rate, raw YUY2 beats MJPG.
        Assert.Same(raw720, FormatSelector.SelectAutomatic([raw720, Format(1280, 720, 60, VideoSubtype.Mjpg)]));
        // Null comes back when nothing is renderable with a non-zero rate.
        Assert.Null(FormatSelector.SelectAutomatic([unrenderable, Format(1920, 1080, 0, VideoSubtype.Nv12)]));
    }

    [Fact]
    public void SelectAutomatic_RanksAnNv12DecodedFromMjpgBelowYuy2()
    {
        var mjpg = Format(1920, 1080, 60, VideoSubtype.Mjpg);
        var decoded = Format(1920, 1080, 60, VideoSubtype.Nv12, ColorRange.Full);
        var yuy2 = Format(1920, 1080, 60, VideoSubtype.Yuy2);
        var nativeNv12 = decoded with { Range = ColorRange.Limited };

        // Full range NV12 at the same size and rate as an MJPG mode counts as decoded. Limited
        // range, or an MJPG mode of another size, does not count.
        Assert.True(FormatSelector.IsLikelyDecodedFromMjpg(decoded, [mjpg, decoded]));
        Assert.False(FormatSelector.IsLikelyDecodedFromMjpg(nativeNv12, [mjpg, nativeNv12]));
        Assert.False(FormatSelector.IsLikelyDecodedFromMjpg(decoded, [Format(1280, 720, 60, VideoSubtype.Mjpg), decoded]));
        Assert.Same(yuy2, FormatSelector.SelectAutomatic([decoded, mjpg, yuy2]));
        Assert.Same(nativeNv12, FormatSelector.SelectAutomatic([yuy2, nativeNv12]));
    }

    [Fact]
    public void Select_ManualFindsTheExactModeOrFallsBackToAutomatic()
    {
        // 60/2 equals 30/1, so the manual 30 fps request matches this mode.
        var at30 = new VideoFormat(1280, 720, new FrameRate(60, 2), VideoSubtype.Yuy2, Guid.Empty);
        var best = Format(1920, 1080, 60, VideoSubtype.Nv12);
        VideoFormat[] formats = [best, at30];

        var exact = FormatSelector.Select(formats, FormatRequest.ManualFormat(1280, 720, FrameRate.FromInteger(30), VideoSubtype.Yuy2));
        var missing = FormatSelector.Select(formats, FormatRequest.ManualFormat(1280, 720, FrameRate.FromInteger(30), VideoSubtype.Nv12));
        var automatic = FormatSelector.Select(formats, FormatRequest.Automatic);

        // The bool in FormatSelection is true only when a manual request fell back to the
        // automatic pick.
        Assert.Equal(new FormatSelection(at30, false), exact);
        Assert.Equal(new FormatSelection(best, true), missing);
        Assert.Equal(new FormatSelection(best, false), automatic);
        // FindExact does not return an Other-subtype format, even when every field matches.
        Assert.Null(FormatSelector.FindExact([Format(640, 480, 30, VideoSubtype.Other)], 640, 480, FrameRate.FromInteger(30), VideoSubtype.Other));
    }

    [Fact]
    public void FrameRate_OrdersComparesAndDisplaysAsThePickersUseThem()
    {
        FrameRate[] listed = [new(30, 1), new(60000, 1001), new(60, 2), new(60, 1), new(30000, 1001), new(0, 1)];

        // Distinct merges 60/2 with 30/1 because they are equal. 0/1 is removed as invalid, and
        // descending order puts 60 before 60000/1001.
        var picker = listed.Where(r => r.IsValid).Distinct().OrderByDescending(r => r).ToList();

        Assert.Equal([new(60, 1), new(60000, 1001), new(30, 1), new(30000, 1001)], picker);
        // ToDisplayString uses the culture's decimal separator, gives two decimals for fractional
        // rates and none for whole ones.
        Assert.Equal(["60", "59,94", "30", "29,97"], picker.Select(r => r.ToDisplayString(new CultureInfo("es-ES"))));
        Assert.Equal("59.94", new FrameRate(60000, 1001).ToString());
        Assert.True(new FrameRate(60, 2) == FrameRate.FromInteger(30));
        Assert.Equal(new FrameRate(60, 2).GetHashCode(), FrameRate.FromInteger(30).GetHashCode());
        // A zero rate sorts below any positive one, and a zero denominator equals a zero rate.
        // Values near uint.MaxValue still order correctly.
        Assert.True(new FrameRate(0, 1) < new FrameRate(1, 1000));
        Assert.True(new FrameRate(0, 1) == new FrameRate(30, 0));
        Assert.True(new FrameRate(uint.MaxValue, 1) > new FrameRate(uint.MaxValue - 1, 1));
    }
}
