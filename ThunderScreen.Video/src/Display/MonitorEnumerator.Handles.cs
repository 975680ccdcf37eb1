using System.Runtime.InteropServices;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Video.Native;

namespace ThunderScreen.Video.Display;

public sealed partial class MonitorEnumerator
{
    /// <summary>
    /// HMONITOR handles in EnumDisplayMonitors order. The list travels to <see cref="OnMonitor"/>
    /// through a GCHandle; a failed call is reported as an issue and keeps what was collected.
    /// </summary>
    private static unsafe List<nint> EnumerateHandles(List<EnumerationIssue> issues)
    {
        var handles = new List<nint>();
        GCHandle list = GCHandle.Alloc(handles);
        try
        {
            if (!NativeDisplay.EnumDisplayMonitors(0, null, &OnMonitor, GCHandle.ToIntPtr(list)))
            {
                int error = Marshal.GetHRForLastWin32Error();
                Logger.Warning("EnumDisplayMonitors failed ({HResult})", HResultFormatter.Format(error));
                issues.Add(new EnumerationIssue("EnumDisplayMonitors", error, "EnumDisplayMonitors failed"));
            }
        }
        finally
        {
            list.Free();
        }

        return handles;
    }
}
