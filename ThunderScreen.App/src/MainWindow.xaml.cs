/*
 * Main window bound to MainViewModel. It refreshes devices once loaded and passes key presses to
 * the view model. It owns an OverlayWindow tied to the view model's projection window handle,
 * which is opened while IsRunning is true and closed otherwise. The view model's property changes
 * and events keep the overlay's stats, message, OSD and toasts in step. Styling the title bar is
 * best-effort.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Serilog;
using ThunderScreen.App.Native;
using ThunderScreen.App.Overlay;
using ThunderScreen.App.ViewModels;

namespace ThunderScreen.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private OverlayWindow? _overlay;
    /// <summary>
    /// The projection handle the current overlay was built for; zero when there is no overlay.
    /// </summary>
    private IntPtr _overlayOwner;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        LogFolderText.Text = AppPaths.DataDirectory;
        LogFolderText.ToolTip = AppPaths.DataDirectory;
        VersionText.Text = "v" + AppInfo.DisplayVersion;

        // The device list is filled only after the window has loaded, without blocking the UI
        // thread.
        Loaded += async (_, _) => await viewModel.RefreshDevicesAsync();
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.ShowPanelRequested += (_, _) => BringToFront();
        viewModel.OsdActivity += (_, _) => _overlay?.ShowOsd();
        viewModel.ToastRequested += (_, text) => _overlay?.ShowToast(text);
        Closed += (_, _) => CloseOverlay();
        // SourceInitialized is the first point where the window handle exists for the DWM call.
        SourceInitialized += (_, _) => ApplyTitleBar();
    }

    private void ApplyTitleBar()
    {
        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            NativeDwm.ApplyDarkTitleBar(
                handle,
                NativeDwm.ColorRef(8, 7, 14),
                NativeDwm.ColorRef(94, 26, 235),
                NativeDwm.ColorRef(242, 241, 247));
        }
        catch (Exception ex)
        {
            // Best-effort: the client area is already themed, so the classic title bar is merely a missed cosmetic.
            Log.ForContext<MainWindow>().Debug(ex, "Could not style the title bar");
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt+Enter arrives as SystemKey (menu mnemonic handling), which would otherwise hide it.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // The view model gets both the Win32 virtual-key code and the display label. A true result
        // marks the key handled so it goes no further.
        if (_viewModel.HandleKey(KeyInterop.VirtualKeyFromKey(key), KeyNames.For(key)))
            e.Handled = true;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsRunning):
                if (_viewModel.IsRunning) OpenOverlay();
                else CloseOverlay();
                break;

            case nameof(MainViewModel.StatsVisible):
                if (_overlay is not null)
                    _overlay.StatsVisible = _viewModel.StatsVisible;
                break;

            case nameof(MainViewModel.ProjectionMessage):
            case nameof(MainViewModel.ShowHdcpHint):
                // The first argument is true whenever ProjectionMessage is non-empty.
                _overlay?.SetMessage(!string.IsNullOrEmpty(_viewModel.ProjectionMessage), _viewModel.ShowHdcpHint);
                break;
        }
    }

    private void OpenOverlay()
    {
        var ownerWindow = _viewModel.ProjectionWindowHandle;
        // An overlay already attached to the same projection window is kept as it is.
        if (_overlay is not null && ownerWindow == _overlayOwner)
            return;

        // A changed owner means the old overlay is closed first. With a zero handle no overlay is
        // created.
        CloseOverlay();
        if (ownerWindow == nint.Zero)
            return;

        _overlayOwner = ownerWindow;
        _overlay = new OverlayWindow(ownerWindow) { DataContext = _viewModel };
        _overlay.Show();
        // Changes made while no overlay existed were dropped by the null checks above, so the
        // current state is pushed in after Show.
        _overlay.StatsVisible = _viewModel.StatsVisible;
        _overlay.SetMessage(!string.IsNullOrEmpty(_viewModel.ProjectionMessage), _viewModel.ShowHdcpHint);
    }

    private void CloseOverlay()
    {
        _overlay?.Close();
        _overlay = null;
        // Clearing the owner makes the next OpenOverlay build a fresh overlay.
        _overlayOwner = nint.Zero;
    }

    private void BringToFront()
    {
        // A minimized window is restored first so that showing and activating it brings it into
        // view.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
    }
}
