using System.Runtime.InteropServices;
namespace ThunderScreen.Video.Native;

/// <summary>
/// Multimedia Class Scheduler registration (avrt.dll), so the render thread gets the
/// scheduling boost of a "Games" task and keeps its frame pacing under CPU load.
/// </summary>
internal static partial class NativeMmcss
{
    /// <summary>Registers the calling thread with the task; 0 when MMCSS refuses it.</summary>
    public static nint Enter(string task)
    {
        // The task index must be 0 on the first call of a thread.
        uint taskIndex = 0;
        return AvSetMmThreadCharacteristicsW(task, ref taskIndex);
    }

    /// <summary>Ends the registration; 0 (a failed Enter) is accepted and ignored.</summary>
    public static void Leave(nint handle)
    {
        if (handle != 0)
        {
            AvRevertMmThreadCharacteristics(handle);
        }
    }

    [LibraryImport("avrt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex);

    [LibraryImport("avrt.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AvRevertMmThreadCharacteristics(nint handle);
}
