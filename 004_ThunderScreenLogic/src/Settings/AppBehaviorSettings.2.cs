namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Startup behaviour flags plus the UI language, stored under the camel-cased "app" key of the
/// settings file.
/// </summary>
public record AppBehaviorSettings
{
    public bool AutoStartProjection { get; init; }
    public bool ShowStatsOnStart { get; init; }
    public string Language { get; init; }
}
