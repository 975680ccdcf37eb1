namespace ThunderScreen.Logic.Settings;

public record HotkeySettings
{
    /// <summary>
    /// Only fullscreen toggling has a configurable key binding.
    /// </summary>
    public KeyBinding ToggleFullscreen { get; init; }
}
