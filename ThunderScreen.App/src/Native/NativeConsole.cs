using System.Runtime.InteropServices;

namespace ThunderScreen.App.Native;

/// <summary>
/// The app is a WinExe with no console of its own; <c>--diag</c> borrows the console of the shell
/// that started it so its progress lines are seen there.
/// </summary>
internal static class NativeConsole
{
    private const int AttachParentProcess = -1;

    /// <summary>
    /// False when there is no parent console (started from Explorer) or it cannot be attached;
    /// console output is then skipped.
    /// </summary>
    public static bool TryAttachToParent() => AttachConsole(AttachParentProcess);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);
}
