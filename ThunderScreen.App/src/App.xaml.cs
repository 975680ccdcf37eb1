/*
 * Starts the application. It starts Media Foundation and uses PlatformServices to create the
 * settings store, video projection, audio engine and device catalog. It hands them, with the
 * loaded settings, to the MainViewModel that drives MainWindow. OnExit disposes them in a fixed
 * order. Exceptions on the WPF dispatcher are logged and shown in a message box without ending the
 * process.
 */
using System.Windows;
using System.Windows.Threading;
using Serilog;
using ThunderScreen.App.Composition;
using ThunderScreen.App.Logging;
using ThunderScreen.App.ViewModels;
using ThunderScreen.Core.Devices;
using ThunderScreen.Core.Audio;
using ThunderScreen.Logic.Settings;
using ThunderScreen.Core.Video;
using ThunderScreen.Video.Capture;

namespace ThunderScreen.App;

public partial class App : Application
{
    /// <summary>
    /// Kept in fields only so that OnExit can dispose them; each stays null if startup stopped
    /// before it was created.
    /// </summary>
    private MediaFoundationRuntime? _mediaFoundation;
    private IVideoProjection? _projection;
    private IAudioEngine? _audio;
    private MainViewModel? _viewModel;
    private DeviceCatalog? _catalog;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Hooked before anything else so the handler is in place for every later startup step.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        base.OnStartup(e);

        _mediaFoundation = PlatformServices.StartMediaFoundation();
        // Startup goes on without Media Foundation; the failure is only logged.
        if (!_mediaFoundation.IsStarted)
            Log.Error("Media Foundation is not available; video capture will not work");

        var platform = new PlatformServices();
        var settingsStore = platform.CreateSettingsStore();
        var settings = settingsStore.Load();

        _projection = platform.CreateVideoProjection();
        _audio = platform.CreateAudioEngine();
        _catalog = platform.CreateDeviceCatalog();

        // Settings are loaded once here, and the store is passed along so the view model can save
        // changes.
        _viewModel = new MainViewModel(_catalog, _projection, _audio, settingsStore, settings);
        var window = new MainWindow(_viewModel);
        MainWindow = window;
        window.Show();
        Log.Information("Main window shown");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The view model is disposed first and Media Foundation last. One try covers them all, so
        // an exception from one Dispose skips the rest and is only logged.
        try
        {
            _viewModel?.Dispose();
            _catalog?.Dispose();
            _audio?.Dispose();
            _projection?.Dispose();
            _mediaFoundation?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during shutdown");
        }

        Log.Information("Application exiting with code {ExitCode}", e.ApplicationExitCode);
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        GlobalExceptionHandlers.LogUnhandled("WPF dispatcher", e.Exception, isTerminating: false);
        // Marking it handled keeps the application running after the error.
        e.Handled = true;

        try
        {
            // TryFindResource returns null for a missing key, so fixed fallback texts are used.
            var message = TryFindResource("Error.Generic") as string ?? "Error";
            MessageBox.Show(message, TryFindResource("App.Title") as string ?? "ThunderScreen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not show the error message box");
        }
    }
}
