namespace ThunderScreen.Logic.Settings;

public record AppSettings
{
    /// <summary>
    /// Schema version of the saved file; each section below serializes as a nested camel-cased JSON
    /// object.
    /// </summary>
    public int Version { get; init; }
    public VideoSettings Video { get; init; }
    public AudioSettings Audio { get; init; }
    public DisplaySettings Display { get; init; }
    public HotkeySettings Hotkeys { get; init; }
    public AppBehaviorSettings App { get; init; }
}
