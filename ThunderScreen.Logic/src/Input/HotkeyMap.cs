namespace ThunderScreen.Logic.Input;

/// <summary>
/// Maps keyboard events to actions: virtual key plus modifier combination → action. Pure logic,
/// table-tested against every keybinding.
/// </summary>
public static class HotkeyMap
{
    /// <summary>Enter.</summary>
    public const int VkReturn = 0x0D;

    /// <summary>Escape.</summary>
    public const int VkEscape = 0x1B;

    /// <summary>Left arrow.</summary>
    public const int VkLeft = 0x25;

    /// <summary>Up arrow.</summary>
    public const int VkUp = 0x26;

    /// <summary>Right arrow.</summary>
    public const int VkRight = 0x27;

    /// <summary>Down arrow.</summary>
    public const int VkDown = 0x28;

    /// <summary>The <c>0</c> key (top row).</summary>
    public const int Vk0 = 0x30;

    /// <summary>The <c>M</c> key.</summary>
    public const int VkM = 0x4D;

    /// <summary>The <c>P</c> key.</summary>
    public const int VkP = 0x50;

    /// <summary>F3.</summary>
    public const int VkF3 = 0x72;

    /// <summary>Keypad 0.</summary>
    public const int VkNumpad0 = 0x60;

    /// <summary>Returns the action for a key event, or <see cref="HotkeyAction.None"/>.</summary>
    /// <param name="virtualKey">Virtual key code.</param>
    /// <param name="modifiers">Modifier state at the event.</param>
    /// <param name="fullscreenKey">The user's rebindable fullscreen hotkey virtual key — the default F11, otherwise any key the settings page accepts. It matches without Ctrl and Alt; Shift does not matter.</param>
    public static HotkeyAction Map(int virtualKey, KeyModifiers modifiers, int fullscreenKey)
    {
        // Win keys and any other flags are not examined, so they neither block nor change a match.
        var ctrl = modifiers.HasFlag(KeyModifiers.Ctrl);
        var shift = modifiers.HasFlag(KeyModifiers.Shift);
        var alt = modifiers.HasFlag(KeyModifiers.Alt);

        // This check runs first, so a user-chosen fullscreen key wins over any fixed binding below
        // that uses the same key with the same modifiers.
        if (virtualKey == fullscreenKey && !ctrl && !alt)
            return HotkeyAction.ToggleFullscreen;

        // The when guards list the full modifier state, so the same key with a different
        // combination falls through to None.
        return virtualKey switch
        {
            VkReturn when ctrl && !shift && !alt => HotkeyAction.ToggleProjection,
            VkReturn when !ctrl && !shift && alt => HotkeyAction.ToggleFullscreen,
            VkEscape when !ctrl && !shift && !alt => HotkeyAction.ExitFullscreen,
            VkM when !ctrl && !shift && !alt => HotkeyAction.ToggleMute,
            VkM when ctrl && shift && !alt => HotkeyAction.NextMonitor,
            VkUp when ctrl && !shift && !alt => HotkeyAction.VolumeUp,
            VkDown when ctrl && !shift && !alt => HotkeyAction.VolumeDown,
            VkRight when ctrl && !shift && !alt => HotkeyAction.AvOffsetPlus10,
            VkLeft when ctrl && !shift && !alt => HotkeyAction.AvOffsetMinus10,
            VkRight when ctrl && shift && !alt => HotkeyAction.AvOffsetPlus1,
            VkLeft when ctrl && shift && !alt => HotkeyAction.AvOffsetMinus1,
            Vk0 when ctrl && !shift && !alt => HotkeyAction.AvOffsetReset,
            VkNumpad0 when ctrl && !shift && !alt => HotkeyAction.AvOffsetReset,
            VkF3 when !ctrl && !shift && !alt => HotkeyAction.ToggleStats,
            VkP when ctrl && !shift && !alt => HotkeyAction.ShowPanel,
            _ => HotkeyAction.None,
        };
    }

    /// <summary>Whether an action is bound to an unmodified letter key, which collides with typed text. Only <see cref="HotkeyAction.ToggleMute"/> is.</summary>
    public static bool IsTextConflicting(HotkeyAction action) => action == HotkeyAction.ToggleMute;
}
