namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Application-wide behaviour.
/// </summary>
/// <remarks>
/// Startup behaviour flags plus the UI language, stored under the camel-cased "app" key of the
/// settings file.
/// </remarks>
public sealed record AppBehaviorSettings
{
    /// <summary>Starts the projection automatically.</summary>
    public bool AutoStartProjection { get; init; } = false;

    /// <summary>Shows the statistics panel at startup.</summary>
    public bool ShowStatsOnStart { get; init; } = false;

    /// <summary>Application language; Spanish by default.</summary>
    public string Language { get; init; } = "es";
}
