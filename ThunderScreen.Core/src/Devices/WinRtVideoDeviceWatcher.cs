/*
 * Watches the VideoCapture device class and reports additions and removals to DeviceCatalog as
 * Video changes. Events from the watcher's initial enumeration are ignored until
 * EnumerationCompleted sets the flag, since that first pass reports every present device as added.
 * Start runs only while no watcher is held, and Dispose drops and stops it.
 */
namespace ThunderScreen.Core.Devices;

using Serilog;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;

/// <summary>
/// WinRT DeviceWatcher over DeviceClass.VideoCapture; reports added and removed video devices
/// after the initial enumeration has completed.
/// </summary>
public sealed class WinRtVideoDeviceWatcher : IDeviceChangeSource
{
    private static readonly ILogger Logger = Log.ForContext<WinRtVideoDeviceWatcher>();

    private Windows.Devices.Enumeration.DeviceWatcher? _watcher;
    /// <summary>
    /// Volatile because EnumerationCompleted sets it on a watcher thread while Added and Removed
    /// read it on others.
    /// </summary>
    private volatile bool _initialDone;

    public event Action<DeviceChangeKind>? Changed;

    public void Start()
    {
        // A failed start leaves _watcher null, so calling Start again retries.
        if (_watcher != null)
        {
            return;
        }

        try
        {
            Windows.Devices.Enumeration.DeviceWatcher watcher = Windows.Devices.Enumeration.DeviceInformation.CreateWatcher(Windows.Devices.Enumeration.DeviceClass.VideoCapture);
            watcher.Added += (_, _) => Notify();
            watcher.Removed += (_, _) => Notify();
            watcher.Updated += (_, _) => { /* friendly-name churn: not worth a refresh */ };
            watcher.EnumerationCompleted += (_, _) => _initialDone = true;
            watcher.Stopped += (_, _) => Logger.Information("Video device watcher stopped");
            watcher.Start();
            // Stored only after Start succeeds, so a throwing watcher is never kept.
            _watcher = watcher;
            Logger.Information("Video device watcher started");
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not start the video device watcher ({HResult}); video lists refresh only on demand", HResultFormatter.Format(ex.HResult));
        }
    }

    public void Dispose()
    {
        Windows.Devices.Enumeration.DeviceWatcher? watcher = _watcher;
        // Cleared first so a repeated Dispose, or a later Start, does not touch the old watcher.
        _watcher = null;
        if (watcher == null)
        {
            return;
        }

        try
        {
            // Stop is only valid in these two states; a watcher already stopping, stopped or
            // aborted is left as is.
            if (watcher.Status is Windows.Devices.Enumeration.DeviceWatcherStatus.Started or Windows.Devices.Enumeration.DeviceWatcherStatus.EnumerationCompleted)
            {
                watcher.Stop();
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Stopping the video device watcher failed");
        }
    }

    private void Notify()
    {
        if (!_initialDone)
        {
            return; // the initial burst, the catalog enumerates on demand
        }

        // Handler exceptions are caught here so they are logged rather than thrown back into the
        // watcher's event callback.
        try { Changed?.Invoke(DeviceChangeKind.Video); }
        catch (Exception ex) { Logger.Error(ex, "Video hotplug handler failed"); }
    }
}
