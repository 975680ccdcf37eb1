/*
 * Holds only declarations: message, style and flag constants, blittable copies of the Win32
 * structs, and user32/kernel32 imports that take pointers to them. A window is built by filling a
 * WndClassEx with a function pointer to an unmanaged window procedure, registering it with
 * RegisterClassEx, and then creating the window with CreateWindowEx under that class name.
 * Messages flow through a Msg pointer from GetMessage to TranslateMessage to DispatchMessage,
 * which calls that procedure. The struct layouts assume 64-bit pointers.
 */
using System.Runtime.InteropServices;
namespace ThunderScreen.Video.Native;

/// <summary>
/// user32 and kernel32 calls behind the Win32 projection window (class, message loop, styles,
/// menu, cursor) and the renderer's frame-latency wait. Signatures are those of 64-bit Windows,
/// where SetWindowLongPtrW/GetWindowLongPtrW are real exports.
/// </summary>
internal static unsafe partial class NativeWindow
{
    /// <summary>
    /// Win32 message ids, compared against the msg argument that DispatchMessage passes to the
    /// window procedure.
    /// </summary>
    public const uint WmDestroy = 0x0002;
    public const uint WmSize = 0x0005;
    public const uint WmPaint = 0x000F;
    public const uint WmClose = 0x0010;
    public const uint WmEraseBkgnd = 0x0014;
    public const uint WmSetCursor = 0x0020;
    public const uint WmDisplayChange = 0x007E;
    public const uint WmKeyDown = 0x0100;
    public const uint WmSysKeyDown = 0x0104;
    /// <summary>
    /// WM_TIMER is posted for timers created by SetTimer with a zero timerProc.
    /// </summary>
    public const uint WmTimer = 0x0113;
    public const uint WmMouseMove = 0x0200;
    public const uint WmLButtonDblClk = 0x0203;
    /// <summary>
    /// These two messages bracket the modal move and resize loop, during which the thread's own
    /// GetMessage loop does not run.
    /// </summary>
    public const uint WmEnterSizeMove = 0x0231;
    public const uint WmExitSizeMove = 0x0232;

    /// <summary>
    /// WS_OVERLAPPEDWINDOW gives caption, sizing border and system menu, while WS_POPUP has no
    /// frame; after a style is swapped through GwlStyle, SetWindowPos with SwpFrameChanged must be
    /// called before the new frame is applied.
    /// </summary>
    public const uint WsOverlappedWindow = 0x00CF0000;
    public const uint WsClipChildren = 0x02000000;
    public const uint WsPopup = 0x80000000;
    public const uint WsVisible = 0x10000000;
    public const uint WsExAppWindow = 0x00040000;
    /// <summary>
    /// 0x80000000 does not fit in an int, so the unchecked cast yields int.MinValue, the bit
    /// pattern CreateWindowEx expects.
    /// </summary>
    public const int CwUseDefault = unchecked((int)0x80000000);
    /// <summary>CS_DBLCLKS: without it Windows never sends WM_LBUTTONDBLCLK.</summary>
    public const uint CsDblClks = 0x0008;

    /// <summary>
    /// Negative indexes select a window's built-in slots rather than its extra bytes; GWLP_USERDATA
    /// is a pointer-sized slot reserved for the application.
    /// </summary>
    public const int GwlStyle = -16;
    public const int GwlpUserData = -21;
    /// <summary>
    /// WM_SETCURSOR carries this hit-test code in the low word of lParam when the pointer is over
    /// the client area.
    /// </summary>
    public const int HtClient = 1;
    /// <summary>
    /// Resource ids are passed as MAKEINTRESOURCE integers in place of string pointers, hence nint;
    /// sharing 32512 with IdiApplication is harmless because cursors and icons are different
    /// resource types.
    /// </summary>
    public const nint IdcArrow = 32512;
    /// <summary>IDI_APPLICATION, also the resource id the SDK gives an ApplicationIcon.</summary>
    public const nint IdiApplication = 32512;
    /// <summary>
    /// With MONITOR_DEFAULTTONEAREST, MonitorFromWindow returns the closest monitor even for an
    /// off-screen window, rather than zero.
    /// </summary>
    public const uint MonitorDefaultToNearest = 2;

    public const uint SwpNoZOrder = 0x0004;
    public const uint SwpNoActivate = 0x0010;
    public const uint SwpFrameChanged = 0x0020;
    public const uint SwpNoOwnerZOrder = 0x0200;
    public const int SwShow = 5;

    /// <summary>
    /// With TpmReturnCmd and TpmNoNotify together, the chosen item comes back only as the return
    /// value and no WM_COMMAND is sent.
    /// </summary>
    public const uint TpmRightButton = 0x0002;
    public const uint TpmNoNotify = 0x0080;
    public const uint TpmReturnCmd = 0x0100;
    /// <summary>
    /// MF_STRING is 0, so it adds nothing when combined; with MF_POPUP the idOrSubMenu argument is
    /// a menu handle, not an item id.
    /// </summary>
    public const uint MfString = 0x0000;
    public const uint MfGrayed = 0x0001;
    public const uint MfChecked = 0x0008;
    public const uint MfPopup = 0x0010;
    public const uint MfSeparator = 0x0800;

    /// <summary>
    /// Without EsContinuous the other flags only reset the idle timer once; with it, EsContinuous |
    /// EsDisplayRequired (0x80000002) stays in force until the next EsContinuous call.
    /// </summary>
    public const uint EsContinuous = 0x80000000;
    public const uint EsSystemRequired = 0x00000001;
    public const uint EsDisplayRequired = 0x00000002;

    public const int VkReturn = 0x0D;
    public const int VkShift = 0x10;
    public const int VkControl = 0x11;

    /// <summary>POINT.</summary>
    public struct Point
    {
        public int X, Y;
    }

    /// <summary>MSG, only passed between GetMessage and DispatchMessage.</summary>
    public struct Msg
    {
        /// <summary>
        /// On 64-bit, Message is followed by 4 bytes of padding, so WParam lands at offset 16 and
        /// the struct totals 48 bytes.
        /// </summary>
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Point Pt;
        public uint Private;
    }

    /// <summary>WNDCLASSEXW (80 bytes on 64-bit Windows).</summary>
    public struct WndClassEx
    {
        /// <summary>
        /// Must hold sizeof(WndClassEx) before RegisterClassEx is called.
        /// </summary>
        public uint Size;
        public uint Style;
        public delegate* unmanaged<nint, uint, nint, nint, nint> WndProc;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        /// <summary>
        /// Raw pointers, so the strings must outlive the registered class rather than just the
        /// call.
        /// </summary>
        public char* MenuName;
        public char* ClassName;
        public nint IconSmall;
    }

    /// <summary>
    /// Returns the class atom; 0 means failure, with the reason in the last error.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "RegisterClassExW", SetLastError = true)]
    public static partial ushort RegisterClassEx(WndClassEx* windowClass);

    [LibraryImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyWindow(nint hwnd);

    [LibraryImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static partial nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [LibraryImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Returns int rather than BOOL: above 0 for a message, 0 for WM_QUIT, -1 on error, so a loop
    /// has to test for &gt; 0.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetMessageW")]
    public static partial int GetMessage(Msg* msg, nint hwnd, uint filterMin, uint filterMax);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool TranslateMessage(Msg* msg);

    [LibraryImport("user32.dll", EntryPoint = "DispatchMessageW")]
    public static partial nint DispatchMessage(Msg* msg);

    /// <summary>
    /// Posts WM_QUIT, which makes the next GetMessage return 0.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial void PostQuitMessage(int exitCode);

    /// <summary>
    /// Returns the previous value, so a result of 0 does not by itself signal failure.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static partial nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static partial nint GetWindowLongPtr(nint hwnd, int index);

    /// <summary>
    /// Grows a client rectangle into the outer window rectangle for the given styles; with a frame,
    /// Left and Top become negative.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AdjustWindowRectEx(NativeDisplay.Rect* rect, uint style, [MarshalAs(UnmanagedType.Bool)] bool menu, uint exStyle);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ShowWindow(nint hwnd, int command);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// A zero rect validates the whole client area, which stops Windows from re-sending WM_PAINT.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ValidateRect(nint hwnd, nint rect);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetWindowRect(nint hwnd, NativeDisplay.Rect* rect);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetClientRect(nint hwnd, NativeDisplay.Rect* rect);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ClientToScreen(nint hwnd, Point* point);

    [LibraryImport("user32.dll")]
    public static partial nint MonitorFromWindow(nint hwnd, uint flags);

    /// <summary>
    /// Returns the timer id, or 0 on failure.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nuint SetTimer(nint hwnd, nuint id, uint elapseMs, nint timerProc);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool KillTimer(nint hwnd, nuint id);

    [LibraryImport("user32.dll")]
    public static partial nint SetCursor(nint cursor);

    [LibraryImport("user32.dll", EntryPoint = "LoadCursorW")]
    public static partial nint LoadCursor(nint instance, nint name);

    [LibraryImport("user32.dll", EntryPoint = "LoadIconW")]
    public static partial nint LoadIcon(nint instance, nint name);

    /// <summary>
    /// The high bit is set, making the short negative, when the key was down as of the message
    /// being processed.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial short GetKeyState(int virtualKey);

    [LibraryImport("user32.dll")]
    public static partial nint CreatePopupMenu();

    [LibraryImport("user32.dll", EntryPoint = "AppendMenuW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AppendMenu(nint menu, uint flags, nuint idOrSubMenu, string? text);

    /// <summary>With TPM_RETURNCMD the BOOL result is the chosen item id, 0 when dismissed.</summary>
    [LibraryImport("user32.dll")]
    public static partial int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);

    /// <summary>
    /// Also destroys any submenus attached with MfPopup.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyMenu(nint menu);

    /// <summary>
    /// A null name gives the executable's own module handle.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleHandleW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint GetModuleHandle(string? moduleName);

    [LibraryImport("kernel32.dll")]
    public static partial uint SetThreadExecutionState(uint flags);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseHandle(nint handle);

    /// <summary>
    /// Returns 0 (WAIT_OBJECT_0) when the handle is signaled and 0x102 (WAIT_TIMEOUT) when the wait
    /// runs out.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    public static partial uint WaitForSingleObject(nint handle, uint milliseconds);
}
