namespace ThunderScreen.Logic.Stats;

/// <summary>
/// Instantánea inmutable del estado del pipeline de vídeo.
/// </summary>
public sealed record VideoPipelineStats
{
    /// <summary>Cuadros por segundo recibidos.</summary>
    public double InputFps { get; init; } = 0.0;

    /// <summary>Fotogramas efectivos presentados por segundo.</summary>
    public double PresentedFps { get; init; } = 0.0;

    /// <summary>Total acumulado de fotogramas recibidos.</summary>
    public long FramesReceived { get; init; } = 0;

    /// <summary>Total acumulado de fotogramas efectivamente mostrados.</summary>
    public long FramesPresented { get; init; } = 0;

    /// <summary>Fotogramas descartados.</summary>
    public long FramesDropped { get; init; } = 0;

    /// <summary>Fotogramas salteados.</summary>
    public long FramesSkipped { get; init; } = 0;

    /// <summary>Latencia media en milisegundos.</summary>
    public double LatencyAverageMs { get; init; } = 0.0;

    /// <summary>Latencia máxima observada en milisegundos.</summary>
    public double LatencyMaxMs { get; init; } = 0.0;

    /// <summary>Percentil 95 de la latencia en milisegundos.</summary>
    public double LatencyP95Ms { get; init; } = 0.0;

    /// <summary>Fotogramas descartados por segundo.</summary>
    public double DroppedPerSecond { get; init; } = 0.0;

    /// <summary>Estado de V-Sync.</summary>
    public bool VSync { get; init; } = true;

    /// <summary>Estado de pantalla completa.</summary>
    public bool Fullscreen { get; init; } = false;

    /// <summary>True cuando se presenta sin V-Sync, aceptando tearing.</summary>
    public bool TearingActive { get; init; } = false;

    /// <summary>Etiqueta de la ruta de subida activa.</summary>
    public string UploadPath { get; init; } = "—";

    /// <summary>Formato activo del dispositivo.</summary>
    public string ActiveFormat { get; init; } = "—";

    /// <summary>Espacio de color activo.</summary>
    public string ColorSpace { get; init; } = "—";

    /// <summary>Nombre del adaptador de vídeo.</summary>
    public string Adapter { get; init; } = "—";

    /// <summary>Tiempo en ms desde el último fotograma recibido; -1 si aún no hubo ninguno.</summary>
    public double MillisecondsSinceLastFrame { get; init; } = -1.0;

    /// <summary>
    /// Texto informativo corto para tooltips o resumen, con formato Invariant.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant(
            $"in {InputFps:0.0} fps, presented {PresentedFps:0.0} fps, dropped {FramesDropped}, skipped {FramesSkipped}, latency avg {LatencyAverageMs:0.0} ms p95 {LatencyP95Ms:0.0} ms max {LatencyMaxMs:0.0} ms, {(VSync ? "vsync" : TearingActive ? "tearing" : "no-vsync")}, path {UploadPath}, {ActiveFormat}, {ColorSpace}, {Adapter}");
}
