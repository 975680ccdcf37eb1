namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Customisable hotkeys. Defaults to <see cref="KeyBinding.DefaultFullscreen"/>.
/// </summary>
public sealed record HotkeySettings
{
    /// <summary>Fullscreen/windowed toggle.</summary>
    /// <remarks>
    /// Only fullscreen toggling has a configurable key binding.
    /// </remarks>
    public KeyBinding ToggleFullscreen { get; init; } =
        KeyBinding.DefaultFullscreen;
}
