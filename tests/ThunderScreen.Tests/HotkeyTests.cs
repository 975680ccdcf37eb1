/*
 * Tests HotkeyMap.Map, which turns a virtual key and a set of modifiers into one HotkeyAction. The
 * rebindable fullscreen key is passed as the third argument. Also tests KeyBinding.IsAllowed,
 * which decides which keys a user may bind.
 */
using ThunderScreen.Logic.Input;
using ThunderScreen.Logic.Settings;

namespace ThunderScreen.Tests;

public class HotkeyTests
{
    /// <summary>
    /// Passed as the rebindable fullscreen key in the table below, so the default binding is what
    /// gets tested.
    /// </summary>
    private const int F11 = 0x7A;

    /// <summary>
    /// Modifiers must match exactly. The same key gives a different action, or None, when the
    /// modifiers change. Two different keys (0x30 and 0x60) both reset the offset.
    /// </summary>
    [Theory]
    [InlineData(0x0D, KeyModifiers.Ctrl, HotkeyAction.ToggleProjection)]
    [InlineData(0x0D, KeyModifiers.Alt, HotkeyAction.ToggleFullscreen)]
    [InlineData(0x1B, KeyModifiers.None, HotkeyAction.ExitFullscreen)]
    [InlineData(0x4D, KeyModifiers.None, HotkeyAction.ToggleMute)]
    [InlineData(0x4D, KeyModifiers.Ctrl | KeyModifiers.Shift, HotkeyAction.NextMonitor)]
    [InlineData(0x26, KeyModifiers.Ctrl, HotkeyAction.VolumeUp)]
    [InlineData(0x28, KeyModifiers.Ctrl, HotkeyAction.VolumeDown)]
    [InlineData(0x27, KeyModifiers.Ctrl, HotkeyAction.AvOffsetPlus10)]
    [InlineData(0x25, KeyModifiers.Ctrl, HotkeyAction.AvOffsetMinus10)]
    [InlineData(0x27, KeyModifiers.Ctrl | KeyModifiers.Shift, HotkeyAction.AvOffsetPlus1)]
    [InlineData(0x25, KeyModifiers.Ctrl | KeyModifiers.Shift, HotkeyAction.AvOffsetMinus1)]
    [InlineData(0x30, KeyModifiers.Ctrl, HotkeyAction.AvOffsetReset)]
    [InlineData(0x60, KeyModifiers.Ctrl, HotkeyAction.AvOffsetReset)]
    [InlineData(0x72, KeyModifiers.None, HotkeyAction.ToggleStats)]
    [InlineData(0x50, KeyModifiers.Ctrl, HotkeyAction.ShowPanel)]
    [InlineData(F11, KeyModifiers.None, HotkeyAction.ToggleFullscreen)]
    [InlineData(0x4D, KeyModifiers.Alt, HotkeyAction.None)]
    [InlineData(0x26, KeyModifiers.None, HotkeyAction.None)]
    public void Map_BoundActions(int virtualKey, KeyModifiers modifiers, HotkeyAction expected)
        => Assert.Equal(expected, HotkeyMap.Map(virtualKey, modifiers, F11));

    [Fact]
    public void Map_RebindableFullscreenKeyIgnoresShiftButNotCtrlOrAltAndWinsOverFixedBindings()
    {
        const int keyF = 0x46;

        // The rebound key ignores Shift but not Ctrl. Once F is bound, F11 no longer toggles
        // fullscreen.
        Assert.Equal(HotkeyAction.ToggleFullscreen, HotkeyMap.Map(keyF, KeyModifiers.None, keyF));
        Assert.Equal(HotkeyAction.ToggleFullscreen, HotkeyMap.Map(keyF, KeyModifiers.Shift, keyF));
        Assert.Equal(HotkeyAction.None, HotkeyMap.Map(keyF, KeyModifiers.Ctrl, keyF));
        Assert.Equal(HotkeyAction.None, HotkeyMap.Map(F11, KeyModifiers.None, keyF));
        // Binding a key that also has a fixed binding makes the fullscreen binding win.
        Assert.Equal(HotkeyAction.ToggleFullscreen, HotkeyMap.Map(HotkeyMap.VkM, KeyModifiers.None, HotkeyMap.VkM));
    }

    [Fact]
    public void IsAllowed_RefusesModifiersEscapeTabLockKeysAndOutOfRangeCodes()
    {
        // Shift, Ctrl, Alt, LWin, Apps, LShift, RCtrl, LAlt, Esc, Tab, CapsLock, NumLock, Scroll, out of range.
        int[] refused = [0x10, 0x11, 0x12, 0x5B, 0x5D, 0xA0, 0xA3, 0xA4, 0x1B, 0x09, 0x14, 0x90, 0x91, 0, -1, 255];

        // The hex message identifies which refused key failed. 0, -1 and 255 show the accepted
        // range ends inside 1–254.
        Assert.All(refused, key => Assert.False(KeyBinding.IsAllowed(key), $"0x{key:X2}"));
    }

    [Fact]
    public void IsAllowed_AcceptsFunctionLetterAndDigitKeys()
    {
        Assert.True(KeyBinding.IsAllowed(KeyBinding.DefaultFullscreen.VirtualKey));
        Assert.True(KeyBinding.IsAllowed(0x46));
        Assert.True(KeyBinding.IsAllowed(0x31));
        // 254 is allowed, so the upper bound is inclusive at 254.
        Assert.True(KeyBinding.IsAllowed(254));
    }
}
