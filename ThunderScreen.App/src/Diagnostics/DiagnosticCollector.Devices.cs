using System.Globalization;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Threading;

namespace ThunderScreen.App.Diagnostics;

/// <summary>The GPU, monitor and video device sections of the report.</summary>
internal sealed partial class DiagnosticCollector
{
    /// <summary>Returns the report so the monitor section can name each monitor's adapter; null if DXGI failed.</summary>
    private GpuReport? WriteGpus()
    {
        // Timebox.Run bounds the DXGI query with GpuTimeout. A failure or a null value both give
        // one issue and a null return, and WriteMonitors then lists each adapter as "unknown".
        TimeboxResult<GpuReport> result = Timebox.Run(_services.GpuInfo.Describe, GpuTimeout, "diag.gpu");
        if (!result.Succeeded || result.Value is null)
        {
            _report.AddIssue("DXGI", result.Error ?? new InvalidOperationException("no result"));
            return null;
        }

        GpuReport gpu = result.Value;
        foreach (GpuAdapterInfo adapter in gpu.Adapters)
        {
            _report.Line();
            _report.Line($"[{adapter.Index}] {adapter.Description}", 1);
            _report.Field("Vendor / device", string.Create(CultureInfo.InvariantCulture, $"0x{adapter.VendorId:X4} / 0x{adapter.DeviceId:X4}"), 2);
            _report.Field("Software adapter", YesNo(adapter.IsSoftware), 2);
            _report.Field("Dedicated memory", FormatBytes(adapter.DedicatedVideoMemoryBytes), 2);
            _report.Field("Shared memory", FormatBytes(adapter.SharedSystemMemoryBytes), 2);
            _report.Field("Driver", adapter.DriverVersion ?? "unknown", 2);
            _report.Field("LUID", adapter.Luid ?? "unknown", 2);
            _report.Field("Feature level", adapter.FeatureLevel ?? "unknown", 2);
            _report.Field("D3D11 video", YesNo(adapter.VideoSupport), 2);
            _report.Field("NV12 shader sampling", YesNo(adapter.Nv12ShaderSample), 2);
            foreach (GpuOutputInfo output in adapter.Outputs)
            {
                // Outputs not attached to the desktop are still listed, with a marker, so every
                // output DXGI reports shows up.
                _report.Field("Output", $"{output.DeviceName} {output.DesktopCoordinates}{(output.AttachedToDesktop ? string.Empty : " (not attached)")}", 2);
            }
        }

        // Tearing support belongs to the whole report, not to one adapter, so it is written once
        // after the adapter loop.
        _report.Field("Tearing supported", YesNo(gpu.AllowTearingSupported));
        foreach (EnumerationIssue issue in gpu.Issues)
        {
            _report.AddIssue(issue, 1);
        }

        return gpu;
    }

    /// <summary>Each monitor's adapter is found by its GDI device name among the GPU outputs.</summary>
    private void WriteMonitors(GpuReport? gpu)
    {
        TimeboxResult<EnumerationResult<MonitorInfo>> result = Timebox.Run(
            _services.MonitorEnumerator.EnumerateMonitors, MonitorTimeout, "diag.monitors");
        if (!result.Succeeded || result.Value is null)
        {
            _report.AddIssue("EnumDisplayMonitors", result.Error ?? new InvalidOperationException("no result"));
            return;
        }

        foreach (EnumerationIssue issue in result.Value.Issues)
        {
            _report.AddIssue(issue, 1);
        }

        if (result.Value.Items.Count == 0)
        {
            _report.Line("No monitors.", 1);
        }

        // Monitors are listed by Number, not in enumeration order.
        foreach (MonitorInfo monitor in result.Value.Items.OrderBy(m => m.Number))
        {
            // The GDI device name is compared ordinally and ignoring case. The first adapter with
            // a matching output wins. With no GPU report or no match the adapter is "unknown".
            string? adapter = gpu?.Adapters.FirstOrDefault(a => a.Outputs.Any(o =>
                string.Equals(o.DeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase)))?.Description;
            _report.Line();
            _report.Line($"[{monitor.Number}] {monitor.DeviceName}{(monitor.IsPrimary ? " [primary]" : string.Empty)}", 1);
            _report.Field("Name", monitor.FriendlyName ?? "unknown", 2);
            _report.Field("Bounds", monitor.Bounds, 2);
            _report.Field("Work area", monitor.WorkArea, 2);
            _report.Field("Refresh rate", monitor.RefreshRateHz > 0 ? $"{monitor.RefreshRateHz} Hz" : "unknown", 2);
            _report.Field("Adapter", adapter ?? "unknown", 2);
        }
    }

    /// <summary>Returns the devices with their resolved ContainerId, which the pairing section needs.</summary>
    private IReadOnlyList<VideoDeviceInfo> WriteVideoDevices()
    {
        TimeboxResult<EnumerationResult<VideoDeviceInfo>> result = Timebox.Run(
            _services.VideoEnumerator.EnumerateDevices, EnumerationTimeout, "diag.video.enum");
        if (!result.Succeeded || result.Value is null)
        {
            // Only a timeout sets the flag. The |= keeps it set once any Media Foundation call has
            // timed out in this run.
            _mediaFoundationCallTimedOut |= result.Outcome == TimeboxOutcome.TimedOut;
            _report.AddIssue("MFEnumDeviceSources", result.Error ?? new InvalidOperationException("no result"));
            // An empty list lets the pairing section still run when enumeration failed.
            return [];
        }

        foreach (EnumerationIssue issue in result.Value.Issues)
        {
            _report.AddIssue(issue, 1);
        }

        if (result.Value.Items.Count == 0)
        {
            _report.Line("No video capture devices.", 1);
        }

        List<VideoDeviceInfo> devices = [];
        for (int i = 0; i < result.Value.Items.Count; i++)
        {
            devices.Add(WriteVideoDevice(i, result.Value.Items[i]));
        }

        return devices;
    }
}
