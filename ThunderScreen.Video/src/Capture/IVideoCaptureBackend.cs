/*
 * Startable, stoppable capture backend reporting failures and output-format changes through
 * events.
 */
namespace ThunderScreen.Video.Capture;

internal interface IVideoCaptureBackend : IDisposable
{
    event Action<Exception>? Failed;

    event Action<CaptureOutputFormat>? FormatChanged;

    CaptureOutputFormat Output { get; }

    void Start();

    void Stop();
}
