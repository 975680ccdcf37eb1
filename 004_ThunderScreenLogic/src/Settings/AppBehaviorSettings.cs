namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Comportamiento global de la aplicación.
/// </summary>
public sealed record AppBehaviorSettings
{
    /// <summary>Arranca la proyección automáticamente.</summary>
    public bool AutoStartProjection { get; init; } = false;

    /// <summary>Muestra el panel de estadísticas al iniciar.</summary>
    public bool ShowStatsOnStart { get; init; } = false;

    /// <summary>Idioma de la aplicación; por defecto español.</summary>
    public string Language { get; init; } = "es";
}
