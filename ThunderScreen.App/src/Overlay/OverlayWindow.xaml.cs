using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ThunderScreen.App.Overlay;

/// <summary>
/// Transparent window over the Win32 projection window: on-screen controls, toasts, stats and the
/// no-signal message. The projection does not expose its window's moves, so the overlay follows
/// its owner's client area on a timer.
/// </summary>
public partial class OverlayWindow : Window
{
    private static readonly TimeSpan OsdDuration = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FollowInterval = TimeSpan.FromMilliseconds(200);

    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    private readonly nint _owner;
    private readonly DispatcherTimer _osdTimer;
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _followTimer;
    private NativeRect _placed;

    public OverlayWindow(nint ownerHwnd)
    {
        InitializeComponent();
        _owner = ownerHwnd;
        // Owned, so it stays above the projection window and goes away with it.
        new WindowInteropHelper(this).Owner = ownerHwnd;

        _osdTimer = new DispatcherTimer { Interval = OsdDuration };
        _osdTimer.Tick += (_, _) => HideOsd();
        _toastTimer = new DispatcherTimer { Interval = ToastDuration };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            ToastPanel.Visibility = Visibility.Collapsed;
        };
        _followTimer = new DispatcherTimer { Interval = FollowInterval };
        _followTimer.Tick += (_, _) => FollowOwner();

        SourceInitialized += (_, _) =>
        {
            // Never activated, so after a click on a control the keys still go to the projection
            // window and its hotkeys keep working.
            nint handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExNoActivate);
            FollowOwner();
            _followTimer.Start();
        };
        Closed += (_, _) =>
        {
            _followTimer.Stop();
            _osdTimer.Stop();
            _toastTimer.Stop();
        };
    }

    public bool StatsVisible
    {
        get => StatsPanel.Visibility == Visibility.Visible;
        set => StatsPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows the controls; each call restarts the time until they hide again.</summary>
    public void ShowOsd()
    {
        OsdPanel.Visibility = Visibility.Visible;
        _osdTimer.Stop();
        _osdTimer.Start();
    }

    public void ShowToast(string text)
    {
        ToastText.Text = text;
        ToastPanel.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>The texts come from the view model by binding; this only shows or hides them.</summary>
    public void SetMessage(bool hasMessage, bool showHdcpHint)
    {
        MessagePanel.Visibility = hasMessage ? Visibility.Visible : Visibility.Collapsed;
        HdcpHintText.Visibility = showHdcpHint ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideOsd()
    {
        // The pointer over the controls does not reach the projection window, so no activity
        // arrives while the user aims at a button; the controls stay until it leaves.
        if (OsdPanel.IsMouseOver)
        {
            return;
        }

        _osdTimer.Stop();
        OsdPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Placed in device pixels through SetWindowPos, the same units as the owner's rectangle, so no
    /// DPI conversion is needed.
    /// </summary>
    private void FollowOwner()
    {
        var origin = new NativePoint();
        if (!GetClientRect(_owner, out NativeRect client) || !ClientToScreen(_owner, ref origin))
        {
            return;
        }

        var target = new NativeRect(origin.X, origin.Y, origin.X + client.Right, origin.Y + client.Bottom);
        if (target == _placed)
        {
            return;
        }

        _placed = target;
        SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero, target.Left, target.Top,
            target.Right - target.Left, target.Bottom - target.Top, SwpNoZOrder | SwpNoActivate);
    }

    [StructLayout(LayoutKind.Sequential)]
    private record struct NativeRect(int Left, int Top, int Right, int Bottom);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hwnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hwnd, ref NativePoint point);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
