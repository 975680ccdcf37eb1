namespace ThunderScreen.Logic.Video;

/// <summary>
/// The request that <see cref="FormatSelector.Select"/> resolves.
/// <para>
/// The request is EITHER <see cref="FormatMode.Automatic"/> (and then every other field is
/// ignored) OR <see cref="FormatMode.Manual"/> with the complete tuple
/// (Width, Height, FrameRate, Subtype).
/// </para>
/// </summary>
/// <param name="Mode">Automatic or manual.</param>
/// <param name="Width">In effect only with <see cref="FormatMode.Manual"/>; ignored with <see cref="FormatMode.Automatic"/>.</param>
/// <param name="Height">In effect only with <see cref="FormatMode.Manual"/>.</param>
/// <param name="FrameRate">In effect only with <see cref="FormatMode.Manual"/>.</param>
/// <param name="Subtype">
/// In effect only with <see cref="FormatMode.Manual"/>; <see cref="FormatSelector.FindExact"/>
/// compares by literal equality.
/// </param>
public sealed record FormatRequest(
    FormatMode Mode,
    int Width = 0,
    int Height = 0,
    FrameRate FrameRate = default,
    VideoSubtype Subtype = VideoSubtype.Other)
{
    /// <summary>The default — needs no parameters.</summary>
    public static FormatRequest Automatic { get; } = new(
        Mode: FormatMode.Automatic,
        Width: 0,
        Height: 0,
        FrameRate: default,
        Subtype: VideoSubtype.Other);

    /// <summary>Creates a manual request with the complete tuple.</summary>
    public static FormatRequest ManualFormat(int width, int height, FrameRate frameRate, VideoSubtype subtype) =>
        new(
            Mode: FormatMode.Manual,
            Width: width,
            Height: height,
            FrameRate: frameRate,
            Subtype: subtype);
}

/// <summary>
/// The result of <see cref="FormatSelector.Select"/>.
/// <para>
/// <c>FellBackToAutomatic</c> tells the caller, explicitly, whether the manual choice was
/// honoured or refused.
/// </para>
/// </summary>
/// <param name="Format">The chosen format.</param>
/// <param name="FellBackToAutomatic">True when the request was manual but the format does not exist — the
/// caller decides whether to tell the user or accept it silently.</param>
public sealed record FormatSelection(VideoFormat Format, bool FellBackToAutomatic);

/// <summary>
/// Resolves the format to deliver. Pure — takes the list of native formats and returns one
/// (or none). Testable without a camera.
/// </summary>
public static class FormatSelector
{
    /// <summary>Height from which an uncompressed format, at the same frame rate,
    /// is preferred to the chosen compressed one (or that one's height, if lower).</summary>
    public const int UncompressedPreferenceMinHeight = 1080;

    /// <summary>
    /// Resolves the format to deliver according to the request.
    ///
    /// <para>
    /// <see cref="FormatMode.Automatic"/> mode: <see cref="SelectAutomatic"/>.
    /// </para>
    /// <para>
    /// <see cref="FormatMode.Manual"/>: looks for the exact mode (<see cref="FindExact"/>). When
    /// there is no match — the format saved in an earlier session no longer exists, or the
    /// driver changed — falls back to <see cref="SelectAutomatic"/>. The caller receives
    /// <c>FellBackToAutomatic=true</c> and may issue a diagnostic warning.
    /// </para>
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="formats"/> or <paramref name="request"/> is null.</exception>
    public static FormatSelection Select(IEnumerable<VideoFormat> formats, FormatRequest request)
    {
        ArgumentNullException.ThrowIfNull(formats);
        ArgumentNullException.ThrowIfNull(request);

        // The sequence is materialised once so that FindExact and SelectAutomatic both read the
        // same snapshot.
        var all = formats as IReadOnlyCollection<VideoFormat> ?? formats.ToList();

        if (request.Mode == FormatMode.Manual)
        {
            // Exact candidate: runs the same usability check (renderable, valid resolution, valid
            // fps) as automatic, and literal tuple equality. With no match, it degrades
            // to automatic and flags it in the result.
            var manual = FindExact(
                all,
                width: request.Width,
                height: request.Height,
                frameRate: request.FrameRate,
                subtype: request.Subtype);

            // With no usable format at all, the fallback's Format is null and FellBackToAutomatic
            // is still true.
            return manual is not null
                ? new FormatSelection(Format: manual, FellBackToAutomatic: false)
                : new FormatSelection(Format: SelectAutomatic(all), FellBackToAutomatic: true);
        }

        // In automatic mode, the request's Width, Height, FrameRate and Subtype are never read.
        return new FormatSelection(Format: SelectAutomatic(all), FellBackToAutomatic: false);
    }

    private static bool IsUsable(VideoFormat format) =>
        format.IsRenderable && format.Width > 0 && format.Height > 0 && format.FrameRate.IsValid;

    /// <summary>
    /// Selects automatically among the usable formats. The rule, in order:
    /// <list type="number">
    /// <item><description>Highest frame rate, then largest area, then largest width,
    ///   and finally the best subtype (<see cref="SubtypeRank"/>).</description></item>
    /// <item><description>If the winner is compressed, prefers an uncompressed one with the same
    ///   frame rate and a height of at least <see cref="UncompressedPreferenceMinHeight"/>
    ///   (or the winner's, if lower).</description></item>
    /// </list>
    /// Returns <c>null</c> when there is no usable format.
    /// </summary>
    public static VideoFormat SelectAutomatic(IEnumerable<VideoFormat> formats)
    {
        ArgumentNullException.ThrowIfNull(formats);

        var all = formats.ToList();
        // `all` keeps the unusable formats. An unrenderable MJPG still marks its NV12 sibling as
        // likely decoded in Rank.
        var refined = all.Where(IsUsable).ToList();

        if (refined.Count == 0)
        {
            // Null is returned despite the non-nullable return type, so callers must check for it.
            return null!;
        }

        var best = PickBest(refined, all);

        if (best.IsCompressed)
        {
            // Example: a 2160p MJPG winner gives 1080, so a raw 1080p at the same rate replaces
            // it. A 720p winner gives 720.
            var minHeight = Math.Min(UncompressedPreferenceMinHeight, best.Height);
            var raw = refined.Where(
                f => !f.IsCompressed && f.FrameRate == best.FrameRate && !(f.Height < minHeight)).ToList();
            if (raw.Count > 0)
            {
                // A raw format may have less area than the compressed winner. Among raws, the same
                // ordering applies.
                return PickBest(raw, all);
            }
        }

        return best;
    }

    public static VideoFormat? FindExact(
        IEnumerable<VideoFormat> formats,
        int width,
        int height,
        FrameRate frameRate,
        VideoSubtype subtype)
    {
        ArgumentNullException.ThrowIfNull(formats);

        // Rates compare as fractions, so 60/2 matches 30/1. On duplicates, the first in input
        // order wins. An exact match that is unusable counts as absent, which triggers the
        // fallback.
        return formats.Where(IsUsable).FirstOrDefault(f =>
            f.Width == width && f.Height == height && f.FrameRate == frameRate && f.Subtype == subtype);
    }

    private static bool SameMode(VideoFormat a, VideoFormat b) =>
        a.Width == b.Width && a.Height == b.Height && a.FrameRate == b.FrameRate;

    private static bool IsBetter(VideoFormat a, int rankA, VideoFormat b, int rankB)
    {
        if (a.FrameRate != b.FrameRate)
        {
            // Frame rate dominates, so 1280x720 at 60 beats 1920x1080 at 30.
            return a.FrameRate > b.FrameRate;
        }

        if (a.PixelCount != b.PixelCount)
        {
            return a.PixelCount > b.PixelCount;
        }

        if (a.Width != b.Width)
        {
            return a.Width > b.Width;
        }

        // Subtype rank only decides when rate, PixelCount and width all tie. If the ranks also
        // tie, b stays, because the comparison is strict.
        return rankA < rankB;
    }

    private static int Rank(VideoFormat format, IReadOnlyList<VideoFormat> all) =>
        SubtypeRank(format.Subtype, IsLikelyDecodedFromMjpg(format, all));

    private static VideoFormat PickBest(IReadOnlyList<VideoFormat> candidates, IReadOnlyList<VideoFormat> all)
    {
        // The precondition is a non-empty list. Both callers check Count > 0 first. On a full tie,
        // the earliest candidate stays.
        var best = candidates[0];
        var bestRank = Rank(best, all);

        for (var i = 1; i < candidates.Count; i++)
        {
            var challenger = candidates[i];
            var challengerRank = Rank(challenger, all);
            if (IsBetter(challenger, challengerRank, best, bestRank))
            {
                best = challenger;
                bestRank = challengerRank;
            }
        }

        return best;
    }

    /// <summary>Whether the format is likely NV12/Full decoded from an MJPG
    /// with the same mode (width, height and frame rate).</summary>
    public static bool IsLikelyDecodedFromMjpg(VideoFormat format, IEnumerable<VideoFormat> allFormats)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(allFormats);

        // NV12 Full that shares a mode with an MJPG ranks 2, below YUY2, rather than 0.
        return format.Subtype == VideoSubtype.Nv12 && format.Range == ColorRange.Full
            && allFormats.Any(f => f.Subtype == VideoSubtype.Mjpg && SameMode(f, format));
    }

    /// <summary>
    /// Preference order of the subtypes in a tie-break — lower is better.
    /// </summary>
    public static int SubtypeRank(VideoSubtype subtype, bool likelyDecodedFromMjpg = false) =>
        subtype switch
        {
            VideoSubtype.Nv12 when likelyDecodedFromMjpg => 2,
            VideoSubtype.Nv12 => 0,
            VideoSubtype.Yuy2 => 1,
            VideoSubtype.Rgb32 => 3,
            VideoSubtype.Argb32 => 3,
            VideoSubtype.Mjpg => 4,
            VideoSubtype.H264 => 5,
            _ => int.MaxValue,
        };
}
