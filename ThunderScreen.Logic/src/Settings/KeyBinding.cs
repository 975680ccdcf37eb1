namespace ThunderScreen.Logic.Settings;

/// <summary>
/// A hotkey the user may rebind for fullscreen toggling — the Windows virtual-key code plus the
/// name shown in the settings UI and the log.
/// </summary>
/// <remarks>
/// Consumed by settings persistence and the settings view.
/// <para>
/// Bindable keys are limited to <see cref="IsAllowed"/> — no Alt, Ctrl or Shift, and no keys that
/// are typed into Windows or into games — so <em>F11</em> is the out-of-the-box default. Escape is
/// deliberately unbindable: it always exits fullscreen, and it is the documented last resort when
/// video has disappeared.
/// </para>
/// <para>
/// Pairs a virtual-key code with a display name; the name is stored alongside so it can be shown
/// without converting the code.
/// </para>
/// </remarks>
public sealed record KeyBinding(int VirtualKey, string Name)
{
    /// <summary>The fullscreen toggle shipped by default.</summary>
    public static KeyBinding DefaultFullscreen { get; } = new(VirtualKey: 0x7A, Name: "F11");

    /// <summary>
    /// Virtual key code for Escape — never bindable, because it always exits fullscreen and must
    /// never become a toggle.
    /// </summary>
    public const int VkEscape = 0x1B;

    /// <summary>
    /// Whether <paramref name="virtualKey"/> may be bound to "toggle fullscreen".
    /// </summary>
    /// <param name="virtualKey">The Windows virtual-key code to test.</param>
    /// <returns><see langword="true"/> when the key is safe to bind.</returns>
    public static bool IsAllowed(int virtualKey) => virtualKey switch
    {
        <= 0 => false,
        > 254 => false,
        // Modifiers are never bindable on their own.
        0x10 or 0x11 or 0x12 or 0x5B or 0x5C or 0x5D or // SHIFT CTRL ALT LWIN RWIN APPS
        0x09 or VkEscape or // TAB ESCAPE
        0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5 or // LSHIFT RSHIFT LCTRL RCTRL LALT RALT
            0x14 or 0x90 or 0x91 => false, // CAPSLOCK NUMLOCK SCROLL — visible-state keys
        _ => true,
    };
}
