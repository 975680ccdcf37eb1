using System.Runtime.InteropServices;
namespace ThunderScreen.Video.Native;

/// <summary>
/// user32 monitor and DisplayConfig calls used by the monitor enumerator and the projection
/// window. The structs are blittable copies of the Win32 ones, so they are passed by pointer
/// and their sizes are checked once by <see cref="AssertLayouts"/>.
/// </summary>
internal static unsafe partial class NativeDisplay
{
    /// <summary>RECT.</summary>
    public struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>MONITORINFOEXW: the monitor and work rectangles plus the GDI device name (\\.\DISPLAYn).</summary>
    public struct MonitorInfoEx
    {
        public uint Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
        public fixed char Device[32];
    }

    /// <summary>DEVMODEW, of which only dmSize and dmDisplayFrequency are read.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 220)]
    public struct DevMode
    {
        [FieldOffset(68)] public ushort Size;
        [FieldOffset(184)] public uint DisplayFrequency;
    }

    /// <summary>LUID of a display adapter.</summary>
    public struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>DISPLAYCONFIG_PATH_INFO: only the source and target identities are read.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    public struct DisplayConfigPathInfo
    {
        [FieldOffset(0)] public Luid SourceAdapterId;
        [FieldOffset(8)] public uint SourceId;
        [FieldOffset(20)] public Luid TargetAdapterId;
        [FieldOffset(28)] public uint TargetId;
    }

    /// <summary>DISPLAYCONFIG_MODE_INFO: filled by QueryDisplayConfig and never read.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct DisplayConfigModeInfo
    {
    }

    /// <summary>DISPLAYCONFIG_DEVICE_INFO_HEADER.</summary>
    public struct DisplayConfigDeviceInfoHeader
    {
        public uint Type;
        public uint Size;
        public Luid AdapterId;
        public uint Id;
    }

    /// <summary>DISPLAYCONFIG_SOURCE_DEVICE_NAME: the GDI name that joins a path to an HMONITOR.</summary>
    public struct DisplayConfigSourceDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        public fixed char ViewGdiDeviceName[32];
    }

    /// <summary>DISPLAYCONFIG_TARGET_DEVICE_NAME: the monitor's EDID name and device path.</summary>
    public struct DisplayConfigTargetDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        public fixed char MonitorFriendlyDeviceName[64];
        public fixed char MonitorDevicePath[128];
    }

    /// <summary>Throws when a struct differs in size or field offset from its Win32 counterpart.</summary>
    public static void AssertLayouts()
    {
        Check(nameof(Rect), sizeof(Rect), 16);
        Check(nameof(MonitorInfoEx), sizeof(MonitorInfoEx), 104);
        Check(nameof(DevMode), sizeof(DevMode), 220);
        Check(nameof(DisplayConfigPathInfo), sizeof(DisplayConfigPathInfo), 72);
        Check(nameof(DisplayConfigModeInfo), sizeof(DisplayConfigModeInfo), 64);
        Check(nameof(DisplayConfigDeviceInfoHeader), sizeof(DisplayConfigDeviceInfoHeader), 20);
        Check(nameof(DisplayConfigSourceDeviceName), sizeof(DisplayConfigSourceDeviceName), 84);
        Check(nameof(DisplayConfigTargetDeviceName), sizeof(DisplayConfigTargetDeviceName), 420);
        MonitorInfoEx mi = default;
        Check("MonitorInfoEx.Device", (int)((byte*)mi.Device - (byte*)&mi), 40);
        DisplayConfigTargetDeviceName target = default;
        Check("DisplayConfigTargetDeviceName.MonitorFriendlyDeviceName", (int)((byte*)target.MonitorFriendlyDeviceName - (byte*)&target), 36);
        Check("DisplayConfigTargetDeviceName.MonitorDevicePath", (int)((byte*)target.MonitorDevicePath - (byte*)&target), 164);
    }

    static void Check(string what, int actual, int native)
    {
        if (actual != native)
            throw new InvalidOperationException($"{what} is {actual} bytes (offset or size), native is {native}.");
    }

    /// <summary>Text of a fixed WCHAR buffer, up to its first NUL.</summary>
    public static string ReadFixed(char* buf, int maxChars)
    {
        var text = new ReadOnlySpan<char>(buf, maxChars);
        int end = text.IndexOf('\0');
        return new string(end < 0 ? text : text[..end]);
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EnumDisplayMonitors(nint hdc, Rect* clip, delegate* unmanaged<nint, nint, Rect*, nint, int> proc, nint data);

    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetMonitorInfo(nint hMonitor, MonitorInfoEx* info);

    [LibraryImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EnumDisplaySettings(string device, int modeNum, DevMode* mode);

    [LibraryImport("user32.dll")]
    public static partial int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [LibraryImport("user32.dll")]
    public static partial int QueryDisplayConfig(uint flags, ref uint pathCount, DisplayConfigPathInfo* paths,
        ref uint modeCount, DisplayConfigModeInfo* modes, nint topology);

    [LibraryImport("user32.dll")]
    public static partial int DisplayConfigGetDeviceInfo(DisplayConfigDeviceInfoHeader* request);
}
