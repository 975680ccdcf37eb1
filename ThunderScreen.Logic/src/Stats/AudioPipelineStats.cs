namespace ThunderScreen.Logic.Stats;

/// <summary>
/// Instantánea inmutable del estado de la cadena de audio.
/// </summary>
public sealed record AudioPipelineStats
{
    /// <summary>Dispositivo de entrada activo.</summary>
    public string Input { get; init; } = "—";

    /// <summary>Dispositivo de salida activo.</summary>
    public string Output { get; init; } = "—";

    /// <summary>Frecuencia de muestreo de la entrada (Hz).</summary>
    public int InputSampleRate { get; init; } = 0;

    /// <summary>Frecuencia de muestreo de la salida (Hz), puede diferir por resampling.</summary>
    public int OutputSampleRate { get; init; } = 0;

    /// <summary>Nivel actual del búfer medido en milisegundos de audio.</summary>
    public double BufferLevelMs { get; init; } = 0.0;

    /// <summary>Objetivo de búfer en milisegundos.</summary>
    public double BufferTargetMs { get; init; } = 0.0;

    /// <summary>Deriva entre relojes en partes por millón.</summary>
    public double DriftPpm { get; init; } = 0.0;

    /// <summary>Número total de underruns producidos.</summary>
    public long Underruns { get; init; } = 0;

    /// <summary>Muestras descartadas por desbordamiento del búfer.</summary>
    public long OverflowSamples { get; init; } = 0;

    /// <summary>Número de hard resyncs disparados.</summary>
    public long HardResyncs { get; init; } = 0;

    /// <summary>Discontinuidades detectadas.</summary>
    public long Discontinuities { get; init; } = 0;

    /// <summary>
    /// Texto informativo corto para tooltips o resumen, con formato Invariant.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant(
            $"{Input} ({InputSampleRate} Hz) → {Output} ({OutputSampleRate} Hz), buffer {BufferLevelMs:0.0}/{BufferTargetMs:0} ms, drift {DriftPpm:+0;-0;0} ppm, underruns {Underruns}, overflow {OverflowSamples} samples, resyncs {HardResyncs}, discontinuities {Discontinuities}");
}
