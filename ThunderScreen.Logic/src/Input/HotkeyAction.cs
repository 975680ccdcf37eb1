/*
 * Lists hotkey actions, with None as the zero default value.
 */
namespace ThunderScreen.Logic.Input;

public enum HotkeyAction
{
    None,
    ToggleFullscreen,
    ExitFullscreen,
    ToggleMute,
    VolumeUp,
    VolumeDown,
    /// <summary>
    /// The offset actions come as plus and minus pairs, plus a reset.
    /// </summary>
    AvOffsetPlus10,
    AvOffsetMinus10,
    AvOffsetPlus1,
    AvOffsetMinus1,
    AvOffsetReset,
    ToggleStats,
    NextMonitor,
    ShowPanel,
    ToggleProjection
}
