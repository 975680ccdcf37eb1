using System.Runtime.CompilerServices;
using ThunderScreen.Video.Native;

namespace ThunderScreen.Tests;

public class NativeLayoutTests
{
    [Fact]
    public void NativeStructs_MatchTheWin32LayoutsOf64BitWindows()
    {
        // MonitorEnumerator stops with a single issue when this throws.
        NativeDisplay.AssertLayouts();

        // RegisterClassExW rejects a wrong cbSize; GetMessage writes a whole MSG.
        Assert.Equal(80, Unsafe.SizeOf<NativeWindow.WndClassEx>());
        Assert.Equal(48, Unsafe.SizeOf<NativeWindow.Msg>());
    }
}
