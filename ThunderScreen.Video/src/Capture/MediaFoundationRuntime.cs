using Serilog;
using ThunderScreen.Logic.Errors;
using Vortice.MediaFoundation;

namespace ThunderScreen.Video.Capture;

/// <summary>
/// Owns the process-wide Media Foundation runtime: MFStartup at start, MFShutdown at
/// teardown.
/// </summary>
public sealed class MediaFoundationRuntime : IDisposable
{
    private static readonly ILogger Logger = Serilog.Log.ForContext<MediaFoundationRuntime>();

    private bool _started;

    private MediaFoundationRuntime(bool started, int hresult)
    {
        _started = started;
        StartupHResult = hresult;
    }

    /// <summary>True when Media Foundation is running.</summary>
    public bool IsStarted => _started;

    /// <summary>The MFStartup HRESULT (S_OK when started).</summary>
    public int StartupHResult { get; }

    /// <summary>Starts Media Foundation. Never throws: a failure is logged and reported
    /// through IsStarted.</summary>
    public static MediaFoundationRuntime Start()
    {
        try
        {
            // Passing false selects full startup rather than lite mode.
            var result = MediaFactory.MFStartup(false);
            if (result.Failure)
            {
                Logger.Error("MFStartup failed: {HResult}", HResultFormatter.Format(result.Code));
                return new MediaFoundationRuntime(started: false, hresult: result.Code);
            }

            Logger.Information("Media Foundation started");
            return new MediaFoundationRuntime(started: true, hresult: result.Code);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "MFStartup threw ({HResult})", HResultFormatter.Format(ex.HResult));
            return new MediaFoundationRuntime(started: false, hresult: ex.HResult);
        }
    }

    /// <summary>Shuts Media Foundation down. Idempotent; failures logged.</summary>
    public void Dispose()
    {
        // A runtime whose startup failed never calls MFShutdown, so every successful MFStartup is
        // matched by exactly one shutdown.
        if (!_started)
        {
            return;
        }

        // The flag is cleared before the call, so a shutdown that throws is still not retried.
        _started = false; // a single shutdown even on repeated Dispose
        try
        {
            var result = MediaFactory.MFShutdown();
            if (result.Failure)
            {
                Logger.Warning("MFShutdown failed: {HResult}", HResultFormatter.Format(result.Code));
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "MFShutdown threw ({HResult})", HResultFormatter.Format(ex.HResult));
        }
    }
}

/// <summary>
/// Media Foundation attribute GUIDs used by the capture pipeline.
/// </summary>
internal static class MfAttributeKeys
{
    /// <summary>MF_SOURCE_READER_ASYNC_CALLBACK (IMFSourceReaderCallback).</summary>
    public static readonly Guid SourceReaderAsyncCallback =
        new("1e3dbeac-bb43-4c35-b507-cd644464c965");

    /// <summary>MF_SOURCE_READER_D3D_MANAGER (IUnknown, the D3D manager).</summary>
    public static readonly Guid SourceReaderD3DManager =
        new("ec822da2-e1e9-4b29-a0d8-563c719f5269");

    /// <summary>MF_SOURCE_READER_DISCONNECT_MEDIASOURCE_ON_SHUTDOWN.</summary>
    public static readonly Guid SourceReaderDisconnectMediaSourceOnShutdown =
        new("56b67165-219e-456d-a22e-2d3004c7fe56");

    /// <summary>MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS (UINT32 boolean).</summary>
    public static readonly Guid ReadWriteEnableHardwareTransforms =
        new("a634a91c-822b-41b9-a494-4de4643612b0");

    /// <summary>MF_LOW_LATENCY (UINT32 boolean).</summary>
    public static readonly Guid LowLatency =
        new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    /// <summary>MF_MT_DEFAULT_STRIDE (INT32, advisory only).</summary>
    public static readonly Guid DefaultStride =
        new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}
