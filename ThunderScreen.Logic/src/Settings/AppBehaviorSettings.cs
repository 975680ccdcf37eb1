namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Comportamiento global de la aplicación.
/// </summary>
/// <remarks>
/// Startup behaviour flags plus the UI language, stored under the camel-cased "app" key of the
/// settings file.
/// </remarks>
public sealed record AppBehaviorSettings
{
    /// <summary>Arranca la proyección automáticamente.</summary>
    public bool AutoStartProjection { get; init; } = false;

    /// <summary>Muestra el panel de estadísticas al iniciar.</summary>
    public bool ShowStatsOnStart { get; init; } = false;

    /// <summary>Idioma de la aplicación; por defecto español.</summary>
    public string Language { get; init; } = "es";
}
