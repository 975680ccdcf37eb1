namespace ThunderScreen.Logic.Video;

/// <summary>
/// O pedido que <see cref="FormatSelector.Select"/> resolve.
/// <para>
/// O pedido é OU <see cref="FormatMode.Automatic"/> (e então todos os outros campos são
/// ignorados) OU <see cref="FormatMode.Manual"/> com o tuplo completo
/// (Width, Height, FrameRate, Subtype).
/// </para>
/// </summary>
/// <param name="Mode">Automático ou manual.</param>
/// <param name="Width">Vigente só com <see cref="FormatMode.Manual"/>; ignorado com <see cref="FormatMode.Automatic"/>.</param>
/// <param name="Height">Vigente só com <see cref="FormatMode.Manual"/>.</param>
/// <param name="FrameRate">Vigente só com <see cref="FormatMode.Manual"/>.</param>
/// <param name="Subtype">
/// Vigente só com <see cref="FormatMode.Manual"/>; <see cref="FormatSelector.FindExact"/>
/// compara por igualdade literal.
/// </param>
public sealed record FormatRequest(
    FormatMode Mode,
    int Width = 0,
    int Height = 0,
    FrameRate FrameRate = default,
    VideoSubtype Subtype = VideoSubtype.Other)
{
    /// <summary>O pré-definido — dispensa parâmetros.</summary>
    public static FormatRequest Automatic { get; } = new(
        Mode: FormatMode.Automatic,
        Width: 0,
        Height: 0,
        FrameRate: default,
        Subtype: VideoSubtype.Other);

    /// <summary>Cria um pedido manual com o tuplo completo.</summary>
    public static FormatRequest ManualFormat(int width, int height, FrameRate frameRate, VideoSubtype subtype) =>
        new(
            Mode: FormatMode.Manual,
            Width: width,
            Height: height,
            FrameRate: frameRate,
            Subtype: subtype);
}

/// <summary>
/// O resultado de <see cref="FormatSelector.Select"/>.
/// <para>
/// <c>FellBackToAutomatic</c> diz ao chamador, explicitamente, se a escolha manual foi
/// honrada ou recusada.
/// </para>
/// </summary>
/// <param name="Format">O formato escolhido.</param>
/// <param name="FellBackToAutomatic">Verdadeiro quando o pedido era manual mas o formato não existe — o
/// chamador decide se informa o utilizador ou se aceita em silêncio.</param>
public sealed record FormatSelection(VideoFormat Format, bool FellBackToAutomatic);

/// <summary>
/// Resolve o formato a entregar. Pura — recebe a lista de formatos nativos e devolve um
/// (ou nenhum). Testável sem câmara.
/// </summary>
public static class FormatSelector
{
    /// <summary>Altura a partir da qual um formato não comprimido, à mesma taxa de quadros,
    /// é preferido ao comprimido escolhido (ou a altura deste, se for menor).</summary>
    public const int UncompressedPreferenceMinHeight = 1080;

    /// <summary>
    /// Resolve o formato a entregar de acordo com o pedido.
    ///
    /// <para>
    /// Modo <see cref="FormatMode.Automatic"/>: <see cref="SelectAutomatic"/>.
    /// </para>
    /// <para>
    /// <see cref="FormatMode.Manual"/>: procura o modo exato (<see cref="FindExact"/>). Quando
    /// não há correspondência — o formato gravado numa sessão anterior deixou de existir, ou o
    /// driver mudou — cai para <see cref="SelectAutomatic"/>. O chamador recebe
    /// <c>FellBackToAutomatic=true</c> e pode emitir um aviso de diagnóstico.
    /// </para>
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="formats"/> ou <paramref name="request"/> é nulo.</exception>
    public static FormatSelection Select(IEnumerable<VideoFormat> formats, FormatRequest request)
    {
        ArgumentNullException.ThrowIfNull(formats);
        ArgumentNullException.ThrowIfNull(request);

        // The sequence is materialised once so that FindExact and SelectAutomatic both read the
        // same snapshot.
        var all = formats as IReadOnlyCollection<VideoFormat> ?? formats.ToList();

        if (request.Mode == FormatMode.Manual)
        {
            // Candidato exato: corre a mesma usability (renderable, resolução válida, fps
            // válida) que o automático e igualdade literal em tupla. Sem casamento, degrada
            // para automático e sinaliza no retorno.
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
    /// Seleciona automaticamente entre os formatos utilizáveis. A regra, em ordem:
    /// <list type="number">
    /// <item><description>Maior taxa de quadros, depois maior área, depois maior largura,
    ///   e por fim o melhor subtipo (<see cref="SubtypeRank"/>).</description></item>
    /// <item><description>Se o vencedor for comprimido, prefere um não comprimido com a mesma
    ///   taxa de quadros e altura de pelo menos <see cref="UncompressedPreferenceMinHeight"/>
    ///   (ou a do vencedor, se for menor).</description></item>
    /// </list>
    /// Devolve <c>null</c> quando não há nenhum formato utilizável.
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

    /// <summary>Indica se o formato é provavelmente NV12/Full descodificado a partir de um MJPG
    /// com o mesmo modo (largura, altura e taxa de quadros).</summary>
    public static bool IsLikelyDecodedFromMjpg(VideoFormat format, IEnumerable<VideoFormat> allFormats)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(allFormats);

        // NV12 Full that shares a mode with an MJPG ranks 2, below YUY2, rather than 0.
        return format.Subtype == VideoSubtype.Nv12 && format.Range == ColorRange.Full
            && allFormats.Any(f => f.Subtype == VideoSubtype.Mjpg && SameMode(f, format));
    }

    /// <summary>
    /// Ordem de preferência dos subtipos no desempate — menor é melhor.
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
