namespace ThunderScreen.Video.Capture;

/// <summary>
/// Callbacks invoked by the MediaFoundation source-reader async callback on a
/// Media Foundation worker thread. Exceptions thrown here are swallowed by the caller.
/// </summary>
internal interface ISourceReaderSink
{
    /// <summary>
    /// The sample pointer is only borrowed for the duration of the call.
    /// </summary>
    void OnReadSample(int hresult, uint flags, long timestamp, nint sample);

    void OnFlush();
}
