/*
 * Runs a top-level Win32 window for video output on its own background STA thread, with its own
 * message loop. Create starts that thread and blocks until ThreadMain signals that creation
 * succeeded or failed. Public methods called from other threads only store values and post private
 * messages, which OnMessage handles on the window thread. WindowProc finds the instance through a
 * GCHandle kept in the window's user data, and OnMessage turns keys, mouse, monitor and size
 * changes into events. Fullscreen state lives in _fullscreen, written with Volatile on the window
 * thread and readable from any thread. Dispose posts a destroy message and waits for the thread to
 * end.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Serilog;
using ThunderScreen.Core.Video;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Input;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Settings;
using ThunderScreen.Video.Native;
namespace ThunderScreen.Video.Window;
public sealed partial class ProjectionWindow : IDisposable
{
    static readonly ILogger Logger = Log.ForContext<ProjectionWindow>();
    static readonly object ClassGate = new();
    /// <summary>
    /// CreateWindowEx looks up the window class by this name, so it must match the name the class
    /// is registered under.
    /// </summary>
    const string ClassName = "ThunderScreen.Projection";
    /// <summary>
    /// These private message IDs sit in the WM_APP range, so they never clash with system messages;
    /// the public methods post them and OnMessage handles them on the window thread.
    /// </summary>
    const uint WmAppDestroy = 0x8001;
    const uint WmAppToggleFullscreen = 0x8002;
    const uint WmAppSetFullscreen = 0x8003;
    const uint WmAppMoveToMonitor = 0x8004;
    const uint WmAppShowMenu = 0x8005;
    /// <summary>
    /// Identifies the one-shot cursor-hide timer; WM_TIMER compares its wParam against this value.
    /// </summary>
    const nuint CursorTimerId = 1;
    /// <summary>
    /// In fullscreen, the cursor is hidden after this many milliseconds without mouse movement.
    /// </summary>
    const uint CursorHideDelayMs = 2000;
    static bool _classRegistered;
    static IntPtr _classNamePtr;
    static IntPtr _icon;
    Thread? _thread;
    /// <summary>
    /// Keeps the instance reachable and provides the pointer passed to CreateWindowEx; it is freed
    /// when ThreadMain ends.
    /// </summary>
    GCHandle _self;
    /// <summary>
    /// Zero before CreateWindowEx returns and again after WM_DESTROY; the posting methods skip
    /// their post while it is zero.
    /// </summary>
    IntPtr _hwnd;
    int _clientWidth, _clientHeight;
    int _fullscreen;      // 0/1, read from the background threads
    /// <summary>
    /// Windowed style and outer rectangle saved on entering fullscreen and restored on leaving;
    /// ApplyMoveToMonitor re-centres the rectangle on the target monitor.
    /// </summary>
    IntPtr _savedStyle;
    NativeDisplay.Rect _savedRect;
    bool _cursorHidden;
    /// <summary>
    /// Environment.TickCount64 value at the last MouseActivity event, used for the 100 ms throttle.
    /// </summary>
    long _lastMouseActivityTicks;
    int _fullscreenKey = KeyBinding.DefaultFullscreen.VirtualKey;
    /// <summary>
    /// Raw packed lParam of the last handled WM_MOUSEMOVE, compared with each new one to detect
    /// real movement.
    /// </summary>
    IntPtr _lastMousePosition = -1;
    /// <summary>
    /// Set by Create or MoveToMonitor: the bounds are the fullscreen rectangle and the work area is
    /// where the windowed frame is centred.
    /// </summary>
    PixelRect _targetBounds, _targetWorkArea;
    /// <summary>
    /// Handoff from ShowContextMenu to the window thread; a second call before the post is handled
    /// replaces a list that has not been shown yet.
    /// </summary>
    IReadOnlyList<ContextMenuItem>? _pendingMenu;
    int _menuX, _menuY;
    bool _inSizeMove;            // user is dragging the frame: react on end, not on every resize tick
    /// <summary>
    /// Monitor handle last seen by CheckMonitor; zero until its first call.
    /// </summary>
    IntPtr _lastMonitor;
    /// <summary>
    /// Set exactly once by ThreadMain, on success or failure, to release the wait in Create.
    /// </summary>
    readonly ManualResetEventSlim _created = new(false);
    /// <summary>
    /// Assigned before _created is set, so Create sees it once its wait returns.
    /// </summary>
    Exception? _startError;
    bool _disposed;
    /// <summary>
    /// Instances come only from Create, which also starts the window thread.
    /// </summary>
    ProjectionWindow() { }

    // Events fire on the window (UI) thread
    public event Action<int, int>? Resized;
    /// <summary>
    /// Raised instead of destroying the window: WM_CLOSE never reaches DefWindowProc, so the window
    /// stays open until Dispose posts the destroy message.
    /// </summary>
    public event Action? CloseRequested;
    /// <summary>
    /// Carries the virtual-key code and modifiers; it is not raised for keys that toggle
    /// fullscreen, for Esc while fullscreen, or for Alt+F4.
    /// </summary>
    public event Action<int, KeyModifiers>? KeyPressed;
    /// <summary>The mouse moved over the video (throttled to a few events per second).</summary>
    public event Action? MouseActivity;
    /// <summary>Right-click inside the window: the app resolves the merged context menu and shows it.</summary>
    public event Action<int, int>? ContextMenuRequested;
    /// <summary>Command chosen in the menu shown with <see cref="ShowContextMenu"/>.</summary>
    public event Action<int>? ContextMenuCommand;
    /// <summary>
    /// Raised by CheckMonitor with the handle of the monitor the window is now on.
    /// </summary>
    public event Action<IntPtr>? MonitorChanged;
    /// <summary>
    /// Raised after the style and position switch; not raised when the requested state already
    /// holds or GetMonitorInfo fails.
    /// </summary>
    public event Action<bool>? FullscreenChanged;
    public IntPtr Handle => _hwnd;
    public bool IsFullscreen => Volatile.Read(ref _fullscreen) != 0;
    /// <summary>Virtual-key code that toggles fullscreen (default F11). Read in the message loop, so updates apply immediately.</summary>
    public int FullscreenKey { get => Volatile.Read(ref _fullscreenKey); set => Volatile.Write(ref _fullscreenKey, value); }

    /// <summary>
    /// Moves the window to the given monitor: as fullscreen it covers it, otherwise it is centered on its work area.
    /// Safe to call from any thread.
    /// </summary>
    public void MoveToMonitor(MonitorInfo monitor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        // The targets are stored before the post so the window thread reads the new values when it
        // handles the message; before the window exists, only the fields change.
        _targetBounds = monitor.Bounds;
        _targetWorkArea = monitor.WorkArea;
        if (_hwnd != IntPtr.Zero)
            NativeWindow.PostMessage(_hwnd, WmAppMoveToMonitor, 0, 0);
    }
    /// <summary>
    /// The menu is built and tracked on the window thread that owns the window, so this call only
    /// stores the items and screen coordinates and posts a request.
    /// </summary>
    public void ShowContextMenu(IReadOnlyList<ContextMenuItem> items, int x, int y)
    {
        _pendingMenu = items;
        _menuX = x;
        _menuY = y;
        if (_hwnd != IntPtr.Zero)
            NativeWindow.PostMessage(_hwnd, WmAppShowMenu, 0, 0);
    }
    public void ToggleFullscreen()
    {
        if (_hwnd != IntPtr.Zero)
            NativeWindow.PostMessage(_hwnd, WmAppToggleFullscreen, 0, 0);
    }
    /// <summary>
    /// The requested state travels in wParam as 1 or 0, and ApplyFullscreen ignores it when it
    /// matches the current state.
    /// </summary>
    public void SetFullscreen(bool fullscreen)
    {
        if (_hwnd != IntPtr.Zero)
            NativeWindow.PostMessage(_hwnd, WmAppSetFullscreen, fullscreen ? 1 : 0, 0);
    }
    // Written on the UI thread, read from any thread
    public int ClientWidth => Volatile.Read(ref _clientWidth);
    public int ClientHeight => Volatile.Read(ref _clientHeight);
    /// <summary>
    /// With a monitor, the targets are set before the thread starts, so ThreadMain centres the
    /// frame in that work area; without one, Windows picks the position. A creation failure on the
    /// thread is rethrown here, wrapped in InvalidOperationException.
    /// </summary>
    public static ProjectionWindow Create(string title, int clientWidth, int clientHeight, MonitorInfo? monitor = null)
    {
        var window = new ProjectionWindow();
        if (monitor != null)
        {
            window._targetBounds = monitor.Bounds;
            window._targetWorkArea = monitor.WorkArea;
        }
        // A background thread does not keep the process alive if Dispose never runs.
        window._thread = new Thread(() => window.ThreadMain(title, clientWidth, clientHeight, monitor != null))
        {
            IsBackground = true,
            Name = "ProjectionWindow",
        };
        // The apartment must be set before Start; Windows UI and COM features such as menus expect
        // an STA thread.
        window._thread.SetApartmentState(ApartmentState.STA);
        window._thread.Start();
        if (!window._created.Wait(TimeSpan.FromSeconds(10)))
            throw new TimeoutException("The projection window was not created within 10 s.");
        if (window._startError != null)
            throw new InvalidOperationException("Could not create the projection window.", window._startError);
        return window;
    }
    /// <summary>Monitor the window is on.</summary>
    public IntPtr GetMonitor() => NativeWindow.MonitorFromWindow(_hwnd, NativeWindow.MonitorDefaultToNearest);
    /// <summary>
    /// Runs only once because of _disposed. Destruction is posted rather than done here because
    /// DestroyWindow must run on the thread that created the window; errors are logged, never
    /// thrown, and _created is always disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            if (_hwnd != IntPtr.Zero && !NativeWindow.PostMessage(_hwnd, WmAppDestroy, 0, 0))
                Logger.Warning("PostMessage(destroy) failed: {HResult}", HResultFormatter.Format(Marshal.GetHRForLastWin32Error()));
            if (_thread != null && !_thread.Join(TimeSpan.FromSeconds(3)))
                Logger.Warning("Projection window thread did not exit within 3 s");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Error while closing the projection window");
        }
        finally
        {
            _created.Dispose();
        }
    }
    /// <summary>
    /// Called only from native code through a function pointer, so no managed exception may escape
    /// it.
    /// </summary>
    [UnmanagedCallersOnly]
    static unsafe IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            // WM_NCCREATE arrives while CreateWindowEx is still running; storing the handle here
            // links the window to its instance for every later message.
            if (msg == 0x0081) // WM_NCCREATE
            {
                // CREATESTRUCT.lpCreateParams is its first field and carries the handle passed to CreateWindowEx
                IntPtr createParams = *(IntPtr*)lParam;
                NativeWindow.SetWindowLongPtr(hwnd, NativeWindow.GwlpUserData, createParams);
            }
            var self = NativeWindow.GetWindowLongPtr(hwnd, NativeWindow.GwlpUserData);
            // The slot is zero for messages before WM_NCCREATE and after WM_DESTROY clears it;
            // such messages go straight to default handling.
            if (self != IntPtr.Zero && GCHandle.FromIntPtr(self).Target is ProjectionWindow window)
                return window.OnMessage(hwnd, msg, wParam, lParam);
        }
        catch (Exception ex)
        {
            // A managed exception must never cross into unmanaged code
            Logger.Error(ex, "Unhandled exception in the projection window procedure (msg 0x{Msg:X4})", msg);
        }
        // Also reached after a logged exception, so the message still gets default processing.
        return NativeWindow.DefWindowProc(hwnd, msg, wParam, lParam);
    }
    /// <summary>
    /// First creates the window and signals _created in every case, then pumps messages until
    /// WM_QUIT or an error; the GCHandle is freed on either exit path.
    /// </summary>
    unsafe void ThreadMain(string title, int clientWidth, int clientHeight, bool placeOnMonitor)
    {
        try
        {
            EnsureClassRegistered();
            // Allocated before CreateWindowEx because WM_NCCREATE, sent during that call, needs
            // the pointer.
            _self = GCHandle.Alloc(this);
            uint style = NativeWindow.WsOverlappedWindow | NativeWindow.WsClipChildren;  // resizable frame
            var frame = new NativeDisplay.Rect { Left = 0, Top = 0, Right = clientWidth, Bottom = clientHeight };
            // Grows the rectangle from the requested client size to the outer size, adding the
            // caption and borders for this style.
            NativeWindow.AdjustWindowRectEx(&frame, style, false, NativeWindow.WsExAppWindow);
            int outerW = frame.Right - frame.Left, outerH = frame.Bottom - frame.Top;
            int x = NativeWindow.CwUseDefault, y = NativeWindow.CwUseDefault;
            if (placeOnMonitor)
                (x, y) = CenterIn(_targetWorkArea, ref outerW, ref outerH);
            _hwnd = NativeWindow.CreateWindowEx(NativeWindow.WsExAppWindow, ClassName, title, style,
                x, y, outerW, outerH, 0, 0, NativeWindow.GetModuleHandle(null), GCHandle.ToIntPtr(_self));
            if (_hwnd == IntPtr.Zero)
                throw new InvalidOperationException("CreateWindowEx failed: " + HResultFormatter.Format(Marshal.GetHRForLastWin32Error()));
            // Any WM_SIZE handled during CreateWindowEx found _hwnd still zero, so this call
            // records the initial client size.
            UpdateClientSize();
            NativeWindow.ShowWindow(_hwnd, NativeWindow.SwShow);
            NativeWindow.SetForegroundWindow(_hwnd);
            // ES_CONTINUOUS keeps the system and display requirement in effect after this call,
            // rather than resetting the idle timer once.
            NativeWindow.SetThreadExecutionState(NativeWindow.EsContinuous | NativeWindow.EsSystemRequired | NativeWindow.EsDisplayRequired);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Projection window creation failed");
            _startError = ex;
            if (_self.IsAllocated)
                _self.Free();   // OnMessage never runs: the window was not created
            // _startError is assigned first, so Create sees the failure as soon as its wait
            // returns.
            _created.Set();
            return;
        }
        _created.Set();
        Logger.Information("Projection window created ({Width}×{Height})", ClientWidth, ClientHeight);
        try
        {
            NativeWindow.Msg msg;
            // GetMessage returns 0 for the WM_QUIT posted on WM_DESTROY and -1 on error; the > 0
            // test ends the loop in both cases.
            while (NativeWindow.GetMessage(&msg, 0, 0, 0) > 0)
            {
                NativeWindow.TranslateMessage(&msg);
                NativeWindow.DispatchMessage(&msg);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Projection window message loop failed");
        }
        finally
        {
            if (_self.IsAllocated)
                _self.Free();
            Logger.Information("Projection window thread exited");
        }
    }

    /// <summary>
    /// The return value goes back to Windows. Cases that break instead of returning fall through to
    /// DefWindowProc, so default behaviour such as window moves and Alt+F4 still runs.
    /// </summary>
    unsafe IntPtr OnMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        switch (msg)
        {
            case NativeWindow.WmEraseBkgnd:
                return 1;   // the swap chain owns the whole client: nothing to erase
            case NativeWindow.WmPaint:
                // Validating the client area without drawing stops Windows from sending WM_PAINT
                // again and again.
                NativeWindow.ValidateRect(hwnd, IntPtr.Zero);
                return 0;
            case NativeWindow.WmSize:
                // The size is stored before Resized is raised, so handlers reading ClientWidth and
                // ClientHeight see the new values; this also runs on every tick of a frame drag.
                UpdateClientSize();
                Resized?.Invoke(ClientWidth, ClientHeight);
                return 0;
            case NativeWindow.WmEnterSizeMove:
                _inSizeMove = true;
                break;
            case NativeWindow.WmExitSizeMove:
                _inSizeMove = false;
                CheckMonitor(hwnd, force: false);   // drag ended: honor the final position
                break;
            case 0x0003: // WM_MOVE
                if (!_inSizeMove)
                    CheckMonitor(hwnd, force: false);   // only when the move does not involve titlebar drag (which spams monitor-change events)
                break;
            case NativeWindow.WmDisplayChange:
                CheckMonitor(hwnd, force: true);   // resolution/DPI change can keep the same monitor handle
                break;
            case 0x02E0: // WM_DPICHANGED
                NativeDisplay.Rect* wr = (NativeDisplay.Rect*)lParam;   // suggested window rectangle for the new DPI
                // Applying the suggested rectangle keeps the window at the matching size for the
                // new DPI.
                NativeWindow.SetWindowPos(hwnd, IntPtr.Zero, wr->Left, wr->Top, wr->Right - wr->Left, wr->Bottom - wr->Top,
                    NativeWindow.SwpNoZOrder | NativeWindow.SwpNoActivate);
                return 0;
            case NativeWindow.WmKeyDown:
            {
                int vk = (int)wParam;
                // The key is read on every keydown, so a new FullscreenKey applies to the next
                // press. Bit 30 of lParam marks an auto-repeat, so a held key toggles only once.
                if (vk == FullscreenKey)
                {
                    if (((long)lParam & (1 << 30)) == 0) ApplyFullscreen(!IsFullscreen);
                    return 0;
                }
                if (vk == HotkeyMap.VkEscape && IsFullscreen)   // Esc leaves fullscreen and is not forwarded while fullscreen
                {
                    ApplyFullscreen(false);
                    return 0;
                }
                // Alt is false here because key combinations with Alt arrive as WM_SYSKEYDOWN.
                KeyPressed?.Invoke(vk, CurrentModifiers(alt: false));
                return 0;
            }
            case NativeWindow.WmSysKeyDown:   // Alt-combinations arrive as system keys
            {
                // Bit 29 of lParam is the context code, set when Alt is held. F10 arrives as a
                // system key without Alt, so with FullscreenKey set to F10 it is caught by the
                // second test.
                bool altDown = ((long)lParam & (1 << 29)) != 0;
                if (((int)wParam == NativeWindow.VkReturn && altDown) || ((int)wParam == FullscreenKey && !altDown))   // Alt+Enter, or the fullscreen key arriving as a system key without Alt
                {
                    if (((long)lParam & (1 << 30)) == 0) ApplyFullscreen(!IsFullscreen);   // not on auto-repeat
                    return 0;
                }
                // Breaking instead of returning passes the key to DefWindowProc, which turns
                // Alt+F4 into WM_CLOSE and keeps the other Alt keys working after the event.
                if ((int)wParam != 0x73)   // Alt+F4 stays a close command, never an application shortcut
                    KeyPressed?.Invoke((int)wParam, CurrentModifiers(alt: altDown));
                break;
            }
            case 0x0205: // WM_RBUTTONUP
            {
                // Client coordinates -> screen coordinates for the merged context menu
                NativeWindow.Point p = new()
                {
                    X = unchecked((short)((long)lParam & 0xFFFF)),
                    Y = unchecked((short)(((long)lParam >> 16) & 0xFFFF)),
                };
                NativeWindow.ClientToScreen(hwnd, &p);
                ContextMenuRequested?.Invoke(p.X, p.Y);
                return 0;
            }
            case NativeWindow.WmLButtonDblClk:
                ApplyFullscreen(!IsFullscreen);
                return 0;
            case WmAppToggleFullscreen:
                ApplyFullscreen(!IsFullscreen);
                return 0;
            case WmAppSetFullscreen:
                // A nonzero wParam requests fullscreen; zero requests windowed mode.
                ApplyFullscreen(wParam != IntPtr.Zero);
                return 0;
            case WmAppMoveToMonitor:
                ApplyMoveToMonitor(hwnd);
                return 0;
            case WmAppShowMenu:
                ShowPendingMenu(hwnd);
                return 0;
            case NativeWindow.WmMouseMove:
                // WM_MOUSEMOVE floods while the mouse is still; react only when it actually moves
                if (lParam != _lastMousePosition)
                {
                    _lastMousePosition = lParam;
                    // SetTimer with the same ID replaces a running timer, so each real move pushes
                    // hiding back by another 2 s.
                    ShowCursorAndRestartTimer(hwnd);
                    long tick = Environment.TickCount64;
                    // At most one MouseActivity per 100 ms: moves at 0, 40 and 120 ms raise it at
                    // 0 and 120.
                    if (tick - _lastMouseActivityTicks >= 100)
                    {
                        _lastMouseActivityTicks = tick;
                        MouseActivity?.Invoke();
                    }
                }
                break;
            case NativeWindow.WmTimer:
                if (wParam == (nint)CursorTimerId)
                {
                    NativeWindow.KillTimer(hwnd, CursorTimerId);   // one-shot: expiry just hides, no restart means no busy loop
                    // Hides only if the window is still fullscreen when the timer expires.
                    if (IsFullscreen)
                    {
                        _cursorHidden = true;
                        NativeWindow.SetCursor(IntPtr.Zero);
                    }
                    return 0;
                }
                break;
            case NativeWindow.WmSetCursor:
                // The low word of lParam is the hit-test code, so the cursor stays hidden only
                // over the client area.
                if (_cursorHidden && IsFullscreen && ((long)lParam & 0xFFFF) == NativeWindow.HtClient)
                {
                    NativeWindow.SetCursor(IntPtr.Zero);   // Windows resets the class cursor on WM_SETCURSOR constantly
                    return 1;
                }
                break;
            case NativeWindow.WmClose:
                // Returning without DefWindowProc keeps the window alive; the app decides whether
                // to close and does so through Dispose.
                CloseRequested?.Invoke();
                return 0;
            case WmAppDestroy:
                NativeWindow.DestroyWindow(hwnd);
                return 0;
            case NativeWindow.WmDestroy:
                // Clearing the slot sends any later messages to default handling. A zero _hwnd
                // turns the posting methods into no-ops, and the quit message ends the loop in
                // ThreadMain.
                NativeWindow.SetWindowLongPtr(hwnd, NativeWindow.GwlpUserData, 0);
                _hwnd = IntPtr.Zero;
                NativeWindow.PostQuitMessage(0);
                return 0;
        }
        return NativeWindow.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// After creation the first call only records the monitor. Later, a different monitor raises
    /// MonitorChanged, and force raises it even when the handle is unchanged, including on that
    /// first call.
    /// </summary>
    void CheckMonitor(IntPtr hwnd, bool force)
    {
        IntPtr current = NativeWindow.MonitorFromWindow(hwnd, NativeWindow.MonitorDefaultToNearest);
        if (current == IntPtr.Zero || (!force && current == _lastMonitor))
            return;
        bool first = _lastMonitor == 0;
        _lastMonitor = current;
        if (!first || force)   // the initial placement is not a "changed on-screen" event
            MonitorChanged?.Invoke(current);
    }

    /// <summary>Clamps the window to the display (with a usable minimum) and returns its top-left corner.</summary>
    static (int X, int Y) CenterIn(PixelRect area, ref int width, ref int height)
    {
        width = Math.Min(width, Math.Max(320, area.Width));
        height = Math.Min(height, Math.Max(240, area.Height));
        return (area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2);
    }
    /// <summary>
    /// Builds the menu recursively: a separator takes no ID, an item with children becomes a
    /// submenu, and any other item sends its Id as the command. Submenus attached this way belong
    /// to their parent, so one DestroyMenu frees the whole tree.
    /// </summary>
    static IntPtr BuildMenu(IReadOnlyList<ContextMenuItem> items)
    {
        IntPtr menu = NativeWindow.CreatePopupMenu();
        foreach (ContextMenuItem item in items)
        {
            if (item.IsSeparator)
            {
                NativeWindow.AppendMenu(menu, NativeWindow.MfSeparator, 0, null);
                continue;
            }
            uint flags = NativeWindow.MfString | (item.Checked ? NativeWindow.MfChecked : 0) | (item.Enabled ? 0 : NativeWindow.MfGrayed);
            IReadOnlyList<ContextMenuItem>? kids = item.Children;
            if (kids is { Count: > 0 })
                NativeWindow.AppendMenu(menu, flags | NativeWindow.MfPopup, (nuint)BuildMenu(kids), item.Text);   // the handle becomes the wID parameter
            else
                NativeWindow.AppendMenu(menu, flags, (nuint)item.Id, item.Text);
        }
        return menu;
    }
    void ShowPendingMenu(IntPtr hwnd)
    {
        // Taking and clearing the list in one step means each stored list is shown at most once,
        // even if several requests were posted.
        IReadOnlyList<ContextMenuItem>? items = Interlocked.Exchange(ref _pendingMenu, null);
        if (items == null || items.Count == 0)
            return;
        IntPtr menu = BuildMenu(items);
        try
        {
            NativeWindow.SetForegroundWindow(hwnd);   // required for the menu to dismiss correctly
            // TPM_RETURNCMD makes the call return the chosen ID instead of posting WM_COMMAND, and
            // it blocks until the menu closes. A dismissed menu returns 0, so only positive Ids
            // reach ContextMenuCommand.
            int id = NativeWindow.TrackPopupMenuEx(menu, NativeWindow.TpmRightButton | NativeWindow.TpmNoNotify | NativeWindow.TpmReturnCmd, _menuX, _menuY, hwnd, 0);
            if (id > 0)
                ContextMenuCommand?.Invoke(id);
        }
        finally
        {
            NativeWindow.DestroyMenu(menu);
        }
    }
    /// <summary>
    /// In fullscreen the window covers the target monitor's full bounds. In windowed mode it keeps
    /// its outer size, clamped by CenterIn, and is centred in the target work area.
    /// </summary>
    unsafe void ApplyMoveToMonitor(IntPtr hwnd)
    {
        if (IsFullscreen)
        {
            PixelRect b = _targetBounds;
            NativeWindow.SetWindowPos(hwnd, IntPtr.Zero, b.X, b.Y, b.Width, b.Height, NativeWindow.SwpNoOwnerZOrder | NativeWindow.SwpFrameChanged);
            // Leaving fullscreen restores the windowed size centred on the new monitor, not the old one.
            int w = _savedRect.Right - _savedRect.Left, h = _savedRect.Bottom - _savedRect.Top;
            var (x, y) = CenterIn(_targetWorkArea, ref w, ref h);
            _savedRect = new NativeDisplay.Rect { Left = x, Top = y, Right = x + w, Bottom = y + h };
            Logger.Information("Fullscreen moved to monitor at ({X},{Y}) {Width}×{Height}", b.X, b.Y, b.Width, b.Height);
        }
        else
        {
            NativeDisplay.Rect r; NativeWindow.GetWindowRect(hwnd, &r);
            int w = r.Right - r.Left, h = r.Bottom - r.Top;
            var (x, y) = CenterIn(_targetWorkArea, ref w, ref h);   // outer size must stay usable on the target display
            NativeWindow.SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h, NativeWindow.SwpNoZOrder | NativeWindow.SwpNoActivate);
            Logger.Information("Projection window moved to monitor work area ({X},{Y})", x, y);
        }
    }

    /// <summary>Modifier keys held right now; Alt is reported by the message itself.</summary>
    static KeyModifiers CurrentModifiers(bool alt)
    {
        KeyModifiers result = KeyModifiers.None;
        if (NativeWindow.GetKeyState(NativeWindow.VkControl) < 0) result |= KeyModifiers.Ctrl;
        if (NativeWindow.GetKeyState(NativeWindow.VkShift) < 0) result |= KeyModifiers.Shift;
        return alt ? result | KeyModifiers.Alt : result;
    }
    /// <summary>
    /// The arrow is restored only if the timer had hidden it, and the timer is armed only in
    /// fullscreen.
    /// </summary>
    void ShowCursorAndRestartTimer(IntPtr hwnd)
    {
        if (_cursorHidden)
        {
            _cursorHidden = false;
            NativeWindow.SetCursor(NativeWindow.LoadCursor(IntPtr.Zero, NativeWindow.IdcArrow));
        }
        if (IsFullscreen)   // the cursor is only hidden in fullscreen
            NativeWindow.SetTimer(hwnd, CursorTimerId, CursorHideDelayMs, 0);
    }

    /// <summary>
    /// Does nothing without a window or when the state already matches. Entering saves the windowed
    /// style and rectangle, swaps the frame for a popup style, and covers the monitor's full
    /// rectangle, taskbar included. Leaving restores both. Failures are logged.
    /// </summary>
    unsafe void ApplyFullscreen(bool fullscreen)
    {
        IntPtr hwnd = _hwnd;
        if (hwnd == IntPtr.Zero || fullscreen == IsFullscreen)
            return;
        try
        {
            if (fullscreen)
            {
                _savedStyle = NativeWindow.GetWindowLongPtr(hwnd, NativeWindow.GwlStyle);
                NativeDisplay.Rect saved;
                NativeWindow.GetWindowRect(hwnd, &saved);
                _savedRect = saved;
                NativeDisplay.MonitorInfoEx info = new() { Size = (uint)sizeof(NativeDisplay.MonitorInfoEx) };
                IntPtr monitor = NativeWindow.MonitorFromWindow(hwnd, NativeWindow.MonitorDefaultToNearest);
                if (!NativeDisplay.GetMonitorInfo(monitor, &info))
                {
                    Logger.Warning("GetMonitorInfo failed; cannot enter fullscreen");
                    return;
                }
                // Clears the overlapped-frame bits and WS_VISIBLE, then adds WS_POPUP and
                // WS_VISIBLE, so the window stays visible without a caption or border.
                IntPtr style = (IntPtr)((_savedStyle & ~(long)(NativeWindow.WsOverlappedWindow | NativeWindow.WsVisible)) | NativeWindow.WsPopup | NativeWindow.WsVisible);
                NativeWindow.SetWindowLongPtr(hwnd, NativeWindow.GwlStyle, style);
                Volatile.Write(ref _fullscreen, 1);   // before the SETPOS below, whose messages use it
                NativeDisplay.Rect m = info.Monitor;
                NativeWindow.SetWindowPos(hwnd, IntPtr.Zero, m.Left, m.Top, m.Right - m.Left, m.Bottom - m.Top,
                    NativeWindow.SwpNoOwnerZOrder | NativeWindow.SwpFrameChanged);
                ShowCursorAndRestartTimer(hwnd);
                Logger.Information("Entered fullscreen on monitor {Width}×{Height} at ({X},{Y})", m.Right - m.Left, m.Bottom - m.Top, m.Left, m.Top);
            }
            else
            {
                // Cleared first so messages triggered by the restore below already see windowed
                // mode; killing the timer keeps the cursor from hiding afterwards.
                Volatile.Write(ref _fullscreen, 0);
                NativeWindow.KillTimer(hwnd, CursorTimerId);
                _cursorHidden = false;
                NativeWindow.SetCursor(NativeWindow.LoadCursor(IntPtr.Zero, NativeWindow.IdcArrow));   // a timer-hidden cursor would stay invisible on the chrome otherwise
                NativeWindow.SetWindowLongPtr(hwnd, NativeWindow.GwlStyle, _savedStyle);
                NativeDisplay.Rect r = _savedRect;
                NativeWindow.SetWindowPos(hwnd, IntPtr.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                    NativeWindow.SwpNoOwnerZOrder | NativeWindow.SwpNoZOrder | NativeWindow.SwpFrameChanged);
                Logger.Information("Left fullscreen");
            }
            FullscreenChanged?.Invoke(fullscreen);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Fullscreen toggle failed");
        }
    }
    unsafe void UpdateClientSize()
    {
        NativeDisplay.Rect r;
        if (_hwnd != IntPtr.Zero && NativeWindow.GetClientRect(_hwnd, &r))
        {
            // Requires a window and a successful GetClientRect, otherwise the old values stay;
            // negative extents are stored as 0.
            Volatile.Write(ref _clientWidth, Math.Max(0, r.Right - r.Left));
            Volatile.Write(ref _clientHeight, Math.Max(0, r.Bottom - r.Top));
        }
    }
}
