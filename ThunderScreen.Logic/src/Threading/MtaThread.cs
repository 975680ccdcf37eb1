using System.Runtime.Versioning;

namespace ThunderScreen.Logic.Threading;

/// <summary>
/// Runs start, stop and recovery work of the capture and audio engines on a fresh MTA thread, so
/// the calling UI thread never blocks on a device and COM objects live in the multithreaded
/// apartment. The fresh thread has no synchronization context, so events that a library wires up
/// there (NAudio's stop events) are raised on its own threads rather than posted to the UI.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MtaThread
{
    public static Task Run(Action action, string name)
    {
        // Continuations run asynchronously so an awaiter's code does not run on, and hold up, this
        // short-lived MTA thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { action(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        {
            IsBackground = true,
            Name = name
        };
        // Media Foundation, D3D and WASAPI objects are created and released on MTA threads; each
        // call gets a fresh background thread so it never blocks process exit.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        return tcs.Task;
    }
}
