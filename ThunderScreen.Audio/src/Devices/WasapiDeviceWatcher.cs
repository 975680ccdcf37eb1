using NAudio.CoreAudioApi;
using Serilog;
using ThunderScreen.Core.Devices;
using ThunderScreen.Logic.Errors;

namespace ThunderScreen.Audio.Devices;

/// <summary>
/// Endpoint notifications (IMMNotificationClient, through NAudio's event wrapper): added, removed
/// or state-changed endpoints and a new default output each ask the catalog for a refresh.
/// </summary>
public sealed class WasapiDeviceWatcher : IDeviceChangeSource
{
    private static readonly ILogger Logger = Log.ForContext<WasapiDeviceWatcher>();

    private MMDeviceEnumerator? _enumerator;
    private MMDeviceNotificationClient? _client;

    public event Action<DeviceChangeKind>? Changed;

    public void Start()
    {
        // Start is idempotent; after a failed start the field stays null, so a later call retries.
        if (_client != null)
        {
            return;
        }

        MMDeviceEnumerator? enumerator = null;
        try
        {
            enumerator = new MMDeviceEnumerator();
            // Without a synchronization context the events arrive on the audio service's thread,
            // which holds a lock meanwhile; the catalog only records the kind and returns.
            MMDeviceNotificationClient client = enumerator.CreateNotificationClient(useSynchronizationContext: false);
            client.DeviceAdded += (_, _) => Notify(DeviceChangeKind.AudioEndpoints);
            client.DeviceRemoved += (_, _) => Notify(DeviceChangeKind.AudioEndpoints);
            client.DeviceStateChanged += (_, _) => Notify(DeviceChangeKind.AudioEndpoints);
            // Raised once per role; the catalog's debounce folds them into one refresh.
            client.DefaultDeviceChanged += (_, e) =>
            {
                if (e.Flow == DataFlow.Render)
                {
                    Notify(DeviceChangeKind.DefaultAudioOutput);
                }
            };
            _enumerator = enumerator;
            _client = client;
            Logger.Information("Audio endpoint watcher started");
        }
        catch (Exception ex)
        {
            enumerator?.Dispose();
            Logger.Warning(ex, "Could not start the audio endpoint watcher ({HResult}); audio lists refresh only on demand", HResultFormatter.Format(ex.HResult));
        }
    }

    public void Dispose()
    {
        MMDeviceNotificationClient? client = _client;
        MMDeviceEnumerator? enumerator = _enumerator;
        // Cleared first so a repeated Dispose does nothing.
        _client = null;
        _enumerator = null;
        try
        {
            client?.Dispose();
            enumerator?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Stopping the audio endpoint watcher failed");
        }
    }

    private void Notify(DeviceChangeKind kind)
    {
        // Handler exceptions are caught so they do not propagate back into the COM callback.
        try { Changed?.Invoke(kind); }
        catch (Exception ex) { Logger.Error(ex, "Audio hotplug handler failed"); }
    }
}
