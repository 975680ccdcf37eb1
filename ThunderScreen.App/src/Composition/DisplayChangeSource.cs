using Microsoft.Win32;
using ThunderScreen.Core.Devices;

namespace ThunderScreen.App.Composition;

/// <summary>
/// Display changes carry no device information of their own, so the kind is
/// synthetic: it exists to force a rescan after sleep or a mode change.
/// </summary>
internal sealed class DisplayChangeSource : IDeviceChangeSource
{
    private bool _started;

    public event Action<DeviceChangeKind>? Changed;

    public void Start()
    {
        // Start is idempotent, so a second call never attaches the handler twice.
        if (_started)
        {
            return;
        }

        try
        {
            // If subscribing throws, the source stays unstarted and only logs, so the catalog
            // still works without display rescans.
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            _started = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.ForContext<DisplayChangeSource>().Warning(ex, "Could not subscribe to display changes");
        }
    }

    public void Dispose()
    {
        if (_started)
        {
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            _started = false;
        }
    }

    /// <summary>
    /// Every display change is reported as Monitors, which rebuilds the monitor list.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => Changed?.Invoke(DeviceChangeKind.Monitors);
}
