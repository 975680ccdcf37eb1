/*
 * Holds all application settings in one init-only record whose sections each default to a new
 * instance.
 */
namespace ThunderScreen.Logic.Settings;

public sealed record AppSettings
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Takes CurrentVersion unless set during initialization.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    public VideoSettings Video { get; init; } = new();
    public AudioSettings Audio { get; init; } = new();
    public DisplaySettings Display { get; init; } = new();
    public HotkeySettings Hotkeys { get; init; } = new();
    public AppBehaviorSettings App { get; init; } = new();
}
