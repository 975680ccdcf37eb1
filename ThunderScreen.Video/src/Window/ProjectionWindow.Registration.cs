using System.Runtime.InteropServices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Video.Native;
namespace ThunderScreen.Video.Window;
public sealed partial class ProjectionWindow
{
    /// <summary>
    /// Registers the window class once per process; every projection window shares it. CS_DBLCLKS
    /// is what makes Windows send WM_LBUTTONDBLCLK, so a double-click toggles fullscreen.
    /// </summary>
    static unsafe void EnsureClassRegistered()
    {
        lock (ClassGate)
        {
            if (_classRegistered)
                return;
            IntPtr instance = NativeWindow.GetModuleHandle(null);
            // The class keeps pointing at its name for the life of the process, so it is never freed.
            if (_classNamePtr == IntPtr.Zero)
                _classNamePtr = Marshal.StringToHGlobalUni(ClassName);
            // The program's own icon when it has one, else the stock application icon.
            _icon = NativeWindow.LoadIcon(instance, NativeWindow.IdiApplication);
            if (_icon == IntPtr.Zero)
                _icon = NativeWindow.LoadIcon(IntPtr.Zero, NativeWindow.IdiApplication);
            var windowClass = new NativeWindow.WndClassEx
            {
                Size = (uint)sizeof(NativeWindow.WndClassEx),
                Style = NativeWindow.CsDblClks,
                WndProc = &WindowProc,
                Instance = instance,
                Icon = _icon,
                IconSmall = _icon,
                Cursor = NativeWindow.LoadCursor(IntPtr.Zero, NativeWindow.IdcArrow),
                ClassName = (char*)_classNamePtr,
            };
            if (NativeWindow.RegisterClassEx(&windowClass) == 0)
                throw new InvalidOperationException("RegisterClassEx failed: " + HResultFormatter.Format(Marshal.GetHRForLastWin32Error()));
            _classRegistered = true;
        }
    }
}
