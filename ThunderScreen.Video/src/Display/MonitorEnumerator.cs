using System.Runtime.InteropServices;
using Serilog;
using ThunderScreen.Core.Devices;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Video.Native;

namespace ThunderScreen.Video.Display;

/// <summary>
/// Enumerates monitors through user32 (EnumDisplayMonitors, GetMonitorInfoW,
/// EnumDisplaySettingsW) and resolves human-readable names through the newer DisplayConfig API
/// (QueryDisplayConfig, DisplayConfigGetDeviceInfo). Names are best-effort; the GDI identity is
/// authoritative.
/// </summary>
/// <remarks>
/// The enumeration callback is an <see cref="System.Runtime.InteropServices.UnmanagedCallersOnlyAttribute"/>
/// function pointer so no delegate can be collected while user32 still calls it; the monitor
/// handles it yields are collected first and queried afterwards.
/// </remarks>
public sealed partial class MonitorEnumerator : IMonitorEnumerator
{
    private static readonly ILogger Logger = Log.ForContext<MonitorEnumerator>();

    /// <inheritdoc/>
    public unsafe EnumerationResult<MonitorInfo> EnumerateMonitors()
    {
        var issues = new List<EnumerationIssue>();
        var monitors = new List<MonitorInfo>();

        try
        {
            // A struct layout mismatch would corrupt every native call that follows, so
            // enumeration stops here with a single issue.
            NativeDisplay.AssertLayouts();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Native display struct layout mismatch");
            return EnumerationResult<MonitorInfo>.Failed(EnumerationIssue.FromException("struct layout", ex));
        }

        Dictionary<string, (string Friendly, string DevicePath)> names = ReadFriendlyNames(issues);
        // Names are read before the handles, and the two are joined only through the GDI device
        // name.
        List<nint> handles = EnumerateHandles(issues);

        var ordinal = 0;
        foreach (nint hMonitor in handles)
        {
            // The ordinal counts every handle, including ones that fail, so monitor numbers stay
            // matched to the enumeration order.
            ordinal++;
            var context = $"monitor #{ordinal}";
            try
            {
                // GetMonitorInfo fills the extended structure, which includes the device name,
                // only when Size equals the size of MonitorInfoEx.
                var mi = new NativeDisplay.MonitorInfoEx
                {
                    Size = (uint)sizeof(NativeDisplay.MonitorInfoEx),
                };

                if (!NativeDisplay.GetMonitorInfo(hMonitor, &mi))
                {
                    int error = Marshal.GetHRForLastWin32Error();
                    issues.Add(new EnumerationIssue(context, error, "GetMonitorInfo failed"));
                    continue;
                }

                string gdiName = NativeDisplay.ReadFixed(mi.Device, 32);
                int refreshRate = ReadRefreshRate(gdiName, context, issues);
                // When no name is found, name stays at its default, so Friendly is null and
                // DevicePath is null.
                names.TryGetValue(gdiName, out (string Friendly, string DevicePath) name);

                monitors.Add(new MonitorInfo(
                    gdiName,
                    string.IsNullOrWhiteSpace(name.Friendly) ? $"Monitor {ordinal}" : name.Friendly,
                    PixelRect.FromEdges(mi.Monitor.Left, mi.Monitor.Top, mi.Monitor.Right, mi.Monitor.Bottom),
                    PixelRect.FromEdges(mi.Work.Left, mi.Work.Top, mi.Work.Right, mi.Work.Bottom),
                    (mi.Flags & 1u) != 0, // MONITORINFOF_PRIMARY
                    refreshRate)
                {
                    Number = ordinal,
                    DevicePath = name.DevicePath,
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not read {Context} ({HResult})", context, HResultFormatter.Format(ex.HResult));
                issues.Add(EnumerationIssue.FromException(context, ex));
            }
        }

        Logger.Information("{Count} monitor(s) found", monitors.Count);
        return new EnumerationResult<MonitorInfo>(monitors, issues);
    }

    /// <summary>EnumDisplayMonitors callback: collects each HMONITOR handle into the caller's list via
    /// the GCHandle carried in <c>data</c>.</summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnMonitor(nint monitor, nint hdc, NativeDisplay.Rect* rect, nint data)
    {
        try
        {
            // The GCHandle passed in data must stay allocated for the whole EnumDisplayMonitors
            // call, or Target cannot be resolved.
            if (GCHandle.FromIntPtr(data).Target is List<nint> collected)
            {
                collected.Add(monitor);
            }
        }
        catch
        {
            // Never allow an exception to propagate across a native callback frame
        }

        return 1; // TRUE: keep enumerating
    }

    /// <summary>Current refresh rate in hertz from EnumDisplaySettingsW. 0 or 1 both mean
    /// "hardware default", reported as 0.</summary>
    private static unsafe int ReadRefreshRate(
        string deviceName, string context, List<EnumerationIssue> issues)
    {
        try
        {
            // dmSize is sizeof(DEVMODEW), 220 bytes.
            var dm = new NativeDisplay.DevMode { Size = 220 };
            if (NativeDisplay.EnumDisplaySettings(deviceName, -1, &dm)) // ENUM_CURRENT_SETTINGS
            {
                // Worked example: a reported frequency of 60 gives 60, while 0 or 1 give 0.
                return dm.DisplayFrequency > 1 ? (int)dm.DisplayFrequency : 0;
            }

            issues.Add(new EnumerationIssue(context + " refresh rate", 0, "EnumDisplaySettings returned false"));
        }
        catch (Exception ex)
        {
            issues.Add(EnumerationIssue.FromException(context + " refresh rate", ex));
        }

        return 0;
    }

    /// <summary>
    /// GDI name (e.g. \\.\DISPLAY1) to FriendlyName and DevicePath, collected through
    /// QueryDisplayConfig and per-path DisplayConfigGetDeviceInfo source and target name requests.
    /// Returns an empty dictionary when the API is unavailable; names fall back to "Monitor N".
    /// </summary>
    private static unsafe Dictionary<string, (string Friendly, string DevicePath)> ReadFriendlyNames(
        List<EnumerationIssue> issues)
    {
        var names = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

        try
        {
            NativeDisplay.DisplayConfigPathInfo[] paths = Array.Empty<NativeDisplay.DisplayConfigPathInfo>();
            NativeDisplay.DisplayConfigModeInfo[] modes = Array.Empty<NativeDisplay.DisplayConfigModeInfo>();
            uint pathCount = 0;
            uint modeCount = 0;
            // The status starts at ERROR_INSUFFICIENT_BUFFER so that the loop runs at least once.
            int status = 122; // ERROR_INSUFFICIENT_BUFFER

            // The documented sizing loop: QueryDisplayConfig can report ERROR_INSUFFICIENT_BUFFER
            // (122) when the configuration changes between the size and query calls.
            for (int attempt = 0; attempt < 3 && status == 122; attempt++)
            {
                // 2 = QDC_ONLY_ACTIVE_PATHS
                status = NativeDisplay.GetDisplayConfigBufferSizes(
                    2u, out pathCount, out modeCount);
                if (status != 0)
                {
                    break;
                }

                // The arrays are reallocated on each attempt to match the latest counts from
                // GetDisplayConfigBufferSizes.
                paths = new NativeDisplay.DisplayConfigPathInfo[(int)pathCount];
                modes = new NativeDisplay.DisplayConfigModeInfo[(int)modeCount];

                fixed (NativeDisplay.DisplayConfigPathInfo* pathPtr = paths)
                fixed (NativeDisplay.DisplayConfigModeInfo* modePtr = modes)
                {
                    status = NativeDisplay.QueryDisplayConfig(
                        2u, ref pathCount, pathPtr, ref modeCount, modePtr, 0);
                }
            }

            // If all three attempts still return 122, the loop ends with a nonzero status and this
            // branch runs.
            if (status != 0)
            {
                issues.Add(new EnumerationIssue(
                    "QueryDisplayConfig", HResultFromWin32(status), "monitor names unavailable; using \"Monitor N\""));
                return names;
            }

            // pathCount is the count written back by QueryDisplayConfig, which can be smaller than
            // the array length.
            for (var i = 0; i < (int)pathCount; i++)
            {
                NativeDisplay.DisplayConfigPathInfo path = paths[i];

                var source = default(NativeDisplay.DisplayConfigSourceDeviceName);
                source.Header.Type = 1u; // DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME
                source.Header.Size = (uint)sizeof(NativeDisplay.DisplayConfigSourceDeviceName);
                source.Header.AdapterId = path.SourceAdapterId;
                source.Header.Id = path.SourceId;
                if (NativeDisplay.DisplayConfigGetDeviceInfo(&source.Header) != 0)
                {
                    // A path whose source name cannot be read has no GDI key to join on, so it is
                    // skipped.
                    continue;
                }

                var target = default(NativeDisplay.DisplayConfigTargetDeviceName);
                target.Header.Type = 2u; // DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME
                target.Header.Size = (uint)sizeof(NativeDisplay.DisplayConfigTargetDeviceName);
                target.Header.AdapterId = path.TargetAdapterId;
                target.Header.Id = path.TargetId;
                // A failed target request still leaves an entry with empty names, so the device
                // gets the "Monitor N" fallback.
                int friendlyStatus = NativeDisplay.DisplayConfigGetDeviceInfo(&target.Header);

                string gdiName = NativeDisplay.ReadFixed(source.ViewGdiDeviceName, 32);
                string friendly = friendlyStatus == 0
                    ? NativeDisplay.ReadFixed(target.MonitorFriendlyDeviceName, 64)
                    : string.Empty;
                string devicePath = friendlyStatus == 0
                    ? NativeDisplay.ReadFixed(target.MonitorDevicePath, 128)
                    : string.Empty;

                // Prefer an entry that carried a friendly name over a nameless one for the same GDI device.
                if (!names.TryGetValue(gdiName, out (string Friendly, string DevicePath) existing) || string.IsNullOrWhiteSpace(existing.Friendly))
                {
                    names[gdiName] = (friendly, devicePath);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not read monitor names from DisplayConfig ({HResult})", HResultFormatter.Format(ex.HResult));
            issues.Add(EnumerationIssue.FromException("DisplayConfig names", ex));
        }

        return names;
    }

    private static int HResultFromWin32(int error) =>
        unchecked(error <= 0 ? error : (int)0x80070000u | (error & 0xFFFF));
}
