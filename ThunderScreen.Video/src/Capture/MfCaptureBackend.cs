using System.Diagnostics;
using Serilog;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Threading;
using ThunderScreen.Logic.Video;
using ThunderScreen.Video.Native;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using DeviceException = ThunderScreen.Logic.Errors.DeviceException;

namespace ThunderScreen.Video.Capture;

/// <summary>
/// Capture session of one webcam, delegating the decoding entirely to Media Foundation.
/// A <c>IMFSourceReader</c> on <c>MF_SOURCE_READER_FIRST_VIDEO_STREAM</c> with an
/// optional D3D manager and an async callback: every sample that arrives is handed to
/// the latest-wins mailbox and the next read is requested.
///
/// Fallback discipline: a format is never substituted behind our back. If the requested
/// type is not accepted, the failure is reported with its HRESULT.
/// </summary>
internal sealed class MfCaptureBackend : IVideoCaptureBackend, ISourceReaderSink
{
    /// <summary>
    /// Shared by every session; each log line names the device explicitly instead of relying on an
    /// enriched context.
    /// </summary>
    private static readonly ILogger Logger = Serilog.Log.ForContext<MfCaptureBackend>();

    private readonly LatestWinsMailbox<CapturedFrame> _mailbox;
    private readonly VideoCounters _counters;
    private readonly string _deviceName;
    private IMFMediaSource? _source;
    private IMFSourceReader? _reader;
    private SourceReaderCallback? _callback;
    private readonly object _readerLock = new();
    /// <summary>
    /// Set from OnFlush on the MF thread; Stop waits on it so no callback runs into a disposed
    /// reader after the flush.
    /// </summary>
    private readonly ManualResetEventSlim _flushed = new(false);
    /// <summary>
    /// 0 or 1, flipped once by Interlocked.Exchange; read volatile on the callback thread to stop
    /// re-arming reads.
    /// </summary>
    private int _stopping;
    /// <summary>
    /// 0 or 1; guarantees Failed is raised at most once per session even when several callbacks
    /// report errors.
    /// </summary>
    private int _failed;
    /// <summary>
    /// 1 while a format check is queued or a real change has been announced; only a spurious change
    /// resets it, so a genuine change is announced once and later flags are ignored.
    /// </summary>
    private int _formatChangePending;

    private MfCaptureBackend(string deviceName, LatestWinsMailbox<CapturedFrame> mailbox,
        VideoCounters counters)
    {
        _deviceName = deviceName;
        _mailbox = mailbox;
        _counters = counters;
    }

    /// <inheritdoc />
    public event Action<Exception>? Failed;

    /// <inheritdoc />
    public event Action<CaptureOutputFormat>? FormatChanged;

    /// <inheritdoc />
    public CaptureOutputFormat Output { get; private set; }

    /// <summary>
    /// Builds the source, selects the format on the native type and opens the reader
    /// (with the D3D manager, when one is given). A session that fails to open is disposed.
    /// </summary>
    public static MfCaptureBackend Open(VideoDeviceInfo device, VideoFormat format,
        IMFDXGIDeviceManager? deviceManager, LatestWinsMailbox<CapturedFrame> mailbox,
        VideoCounters counters)
    {
        // The session exists before OpenCore so a partial open can be torn down by the same
        // Dispose path.
        MfCaptureBackend session = new(device.Name, mailbox, counters);
        try
        {
            session.OpenCore(device, format, deviceManager);
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public void Start()
    {
        IMFSourceReader? reader = _reader;
        if (reader is null)
        {
            throw new InvalidOperationException("Not open.");
        }

        // The initial read; every following one is issued from the async callback.
        int hr = NativeCom.SourceReaderReadSampleAsync(reader.NativePointer,
            NativeCom.MfSourceReaderFirstVideoStream);
        if (hr < 0)
        {
            throw HResultMapper.ToException(hr, DeviceKind.VideoCapture,
                DeviceOperation.StartStreaming, _deviceName);
        }

        Logger.Information("Capture started on {Device}", _deviceName);
    }

    /// <inheritdoc />
    public void Stop()
    {
        // Idempotent: Dispose calls Stop again, and a second flush must not wait for a signal that
        // never comes.
        if (Interlocked.Exchange(ref _stopping, 1) == 1)
        {
            return;
        }

        IMFSourceReader? reader = _reader;
        if (reader is null)
        {
            return;
        }

        try
        {
            // Flush is asynchronous; completion arrives as OnFlush, which sets _flushed. Pending
            // reads are cancelled, so no more samples are pushed after this returns successfully.
            int hr = NativeCom.SourceReaderFlush(reader.NativePointer,
                NativeCom.MfSourceReaderAllStreams);
            if (hr < 0)
            {
                Logger.Warning("IMFSourceReader.Flush failed: {HResult}", HResultFormatter.Format(hr));
            }
            else if (!_flushed.Wait(TimeSpan.FromSeconds(2)))
            {
                Logger.Warning("Source reader flush did not complete within 2 s");
            }
        }
        catch (Exception e)
        {
            Logger.Warning(e, "Error while flushing the source reader ({HResult})",
                HResultFormatter.Format(e.HResult));
        }
    }


    /// <inheritdoc />
    public void Dispose()
    {
        // Stop sets _stopping first, so callbacks arriving during teardown return early instead of
        // re-arming a read.
        Stop();

        // Reader first (its async worker may still be draining callbacks into us), then
        // the source — which stops the device if nothing else references it.
        lock (_readerLock)
        {
            SafeDispose(_reader);
            _reader = null;
        }

        if (_source is not null)
        {
            try
            {
                _source.Shutdown();
            }
            catch (Exception e) when (e.HResult == HResults.MF_E_SHUTDOWN)
            {
                // MF_E_SHUTDOWN: the source is already shut down. Nothing to report.
            }
            catch (Exception e)
            {
                Logger.Warning(e, "IMFMediaSource.Shutdown failed ({HResult})",
                    HResultFormatter.Format(e.HResult));
            }

            SafeDispose(_source);
            _source = null;
        }

        SafeDispose(_callback);
        _callback = null;
        // Last, after the reader and callback are gone; OnFlush tolerates ObjectDisposedException
        // in case a late flush still lands.
        _flushed.Dispose();
        Logger.Information("Capture closed on {Device}", _deviceName);
    }

    /// <summary>
    /// Runs on a Media Foundation worker thread. Must not throw: errors go through ReportFailure.
    /// Each call issues exactly one follow-up read, keeping one read outstanding.
    /// </summary>
    public void OnReadSample(int hresult, uint flags, long timestamp, nint sample)
    {
        if (Volatile.Read(in _stopping) == 1)
        {
            return;
        }

        // Error or end of stream; without an HRESULT of its own this is reported as
        // MF_E_VIDEO_RECORDING_DEVICE_INVALIDATED.
        if (hresult < 0 || (flags & (SourceReaderFlags.Error | SourceReaderFlags.EndOfStream)) != 0)
        {
            // With an error flag but a success HRESULT, the device is reported as invalidated so
            // the caller still gets a failing code.
            ReportFailure(hresult < 0 ? hresult : HResults.MF_E_VIDEO_RECORDING_DEVICE_INVALIDATED, flags);
            return;
        }

        if ((flags & SourceReaderFlags.CurrentMediaTypeChanged) != 0)
        {
            _counters.MediaTypeChanges.Increment();
            // Coalesces bursts: only the first flag queues a check until that check clears the
            // pending bit.
            if (Interlocked.Exchange(ref _formatChangePending, 1) == 0)
            {
                // The change is not examined on the MF thread; it is checked on the
                // thread pool.
                ThreadPool.UnsafeQueueUserWorkItem(static session => session.CheckFormatChange(),
                    this, preferLocal: false);
            }
        }

        if (sample != 0)
        {
            // The reader releases its sample after the callback returns; this reference keeps it
            // alive for the mailbox consumer, which then owns one release.
            NativeCom.AddRef(sample);
            // Latest-wins: the producer slot is filled and published, replacing any frame the
            // consumer has not taken yet.
            CapturedFrame slot = _mailbox.ProducerItem;
            slot.Sample = sample;
            // Arrival is stamped in Stopwatch ticks.
            slot.ArrivalTicks = Stopwatch.GetTimestamp();
            slot.SampleTime = timestamp;
            _counters.FramesReceived.Increment();
            _counters.LastFrameTicks = slot.ArrivalTicks;
            _mailbox.Publish();
        }

        IMFSourceReader? reader = _reader;
        // Re-checked after publishing because Stop may have begun while the sample was handled; a
        // read issued now would race the flush.
        if (reader is null || Volatile.Read(in _stopping) == 1)
        {
            return;
        }

        int hr = NativeCom.SourceReaderReadSampleAsync(reader.NativePointer,
            NativeCom.MfSourceReaderFirstVideoStream);
        if (hr < 0)
        {
            // Callback threads must not throw — the failure travels through the event.
            ReportFailure(hr, 0);
        }
    }

    public void OnFlush()
    {
        try
        {
            _flushed.Set();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed — nothing is waiting.
        }
    }

    // Width/height and numerator/denominator are packed high:low in one 64-bit attribute.
    private static (uint Width, uint Height) ReadPair(IMFAttributes type, Guid key)
    {
        // Example: 1920×1080 is stored as 0x0000078000000438; the high 32 bits give 1920, the low
        // 32 bits 1080. A missing attribute gives (0, 0).
        return type.GetUInt64(key, out ulong packed).Success
            ? ((uint)(packed >> 32), (uint)(packed & 0xFFFFFFFF))
            : (0, 0);
    }

    private static ulong Pack(uint high, uint low)
    {
        // Inverse of ReadPair: Pack(30, 1) yields 0x0000001E00000001, the high part shifted left 32,
        // so 30 ends up in the upper word.
        return ((ulong)high << 32) | low;
    }

    /// <summary>
    /// True when the offered type is exactly the format the user picked: same subtype,
    /// frame size and rate. No other attribute is compared.
    /// </summary>
    private static bool Matches(IMFMediaType type, VideoFormat format)
    {
        return type.GetGUID(MediaTypeAttributeKeys.Subtype, out Guid subtype).Success
               && subtype == format.SubtypeGuid
               && ReadPair(type, MediaTypeAttributeKeys.FrameSize) is var (width, height)
               && (width, height) == ((uint)format.Width, (uint)format.Height)
               && ReadPair(type, MediaTypeAttributeKeys.FrameRate) is var (numerator, denominator)
               && new FrameRate(numerator, denominator) == format.FrameRate;
    }

    private static void SafeDispose(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception e)
        {
            Logger.Debug(e, "Dispose failed");
        }
    }

    // One-shot per format change: the reader now carries the NEW current type; a
    // genuine format change gets announced so the processor rebuilds, a spurious one
    // (unchanged parameters) is logged and dropped.
    private void CheckFormatChange()
    {
        try
        {
            // Cheap pre-check without the lock; the reader is read again under the lock because
            // Dispose may have nulled it since.
            IMFSourceReader? reader = _reader;
            if (reader is null || Volatile.Read(in _stopping) == 1)
            {
                return;
            }

            CaptureOutputFormat current;
            lock (_readerLock)
            {
                reader = _reader;
                if (reader is null)
                {
                    return;
                }

                using IMFMediaType type = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
                // Passes the previous native format through unchanged; only the decoded output
                // side is re-read.
                current = ReadOutput(type, Output.Native);
            }

            // Compares only subtype, size and stride; a change in frame rate or colour attributes
            // alone is treated as spurious.
            if (current.Subtype == Output.Subtype && current.Width == Output.Width &&
                current.Height == Output.Height && current.DefaultStride == Output.DefaultStride)
            {
                Logger.Information(
                    "Media type change on {Device} keeps {Subtype} {Width}×{Height}; nothing to rebuild",
                    _deviceName, current.Subtype, current.Width, current.Height);
                // Reset only on the spurious path, so a later genuine change can still be
                // reported.
                Volatile.Write(ref _formatChangePending, 0);
                return;
            }

            Logger.Warning(
                "Source output changed on {Device}: {OldSubtype} {OldWidth}×{OldHeight} → {Subtype} {Width}×{Height} (stride {Stride})",
                _deviceName, Output.Subtype, Output.Width, Output.Height,
                current.Subtype, current.Width, current.Height, current.DefaultStride);
            FormatChanged?.Invoke(current);
        }
        catch (Exception e)
        {
            // Cannot read the new type: renegotiate anyway — conservatively with an equal
            // (unchanged) type, which simply rebuilds the reader.
            Logger.Warning(e, "Could not read the new media type ({HResult}); rebuilding anyway",
                HResultFormatter.Format(e.HResult));
            // Announcing the unchanged Output makes the consumer rebuild, which is the safe choice
            // when the new type is unknown.
            FormatChanged?.Invoke(Output);
        }
    }

    /// <summary>
    /// Reads the effective output description of a reader media type: subtype, frame
    /// size and default stride (0 when missing). The subtype must be one the renderer
    /// supports.
    /// </summary>
    private CaptureOutputFormat ReadOutput(IMFMediaType current, VideoFormat native)
    {
        Guid subtypeGuid = current.GetGUID(MediaTypeAttributeKeys.Subtype, out Guid guid).Success
            ? guid
            : Guid.Empty;
        (uint width, uint height) = ReadPair(current, MediaTypeAttributeKeys.FrameSize);
        // Stride is stored as a UINT32 but may be negative for bottom-up images; the cast to int
        // restores the sign.
        int defaultStride = current.GetUInt32(MfAttributeKeys.DefaultStride, out uint stride).Success
            ? (int)stride
            : 0;

        VideoSubtype mapped = VideoSubtypes.FromGuid(subtypeGuid);
        // Only these three subtypes reach the renderer; anything else fails with
        // MF_E_INVALIDMEDIATYPE rather than being passed on.
        if (!(mapped is VideoSubtype.Nv12 or VideoSubtype.Yuy2
            or VideoSubtype.Rgb32))
        {
            throw new FormatNotSupportedException(DeviceKind.VideoCapture,
                HResults.MF_E_INVALIDMEDIATYPE,
                $"Unexpected output subtype {VideoSubtypes.GetDisplayName(subtypeGuid)}",
                _deviceName);
        }

        return new CaptureOutputFormat(native, mapped, (int)width, (int)height, defaultStride);
    }

    private void ReportFailure(int hresult, uint flags)
    {
        // First failure wins; later ones are dropped so subscribers see a single Failed event.
        if (Interlocked.Exchange(ref _failed, 1) == 1)
        {
            return;
        }

        // Translation is deferred off the MF callback thread onto the thread pool.
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            (MfCaptureBackend session, int code, uint f) = state;
            DeviceException exception = HResultMapper.ToException(code, DeviceKind.VideoCapture,
                DeviceOperation.Streaming, session._deviceName);
            Logger.Error(exception, "Capture failed on {Device} (flags 0x{Flags:X})",
                session._deviceName, f);
            session.Failed?.Invoke(exception);
        }, (this, hresult, flags), preferLocal: false);
    }

    private void OpenCore(VideoDeviceInfo device, VideoFormat format,
        IMFDXGIDeviceManager? deviceManager)
    {
        using (IMFAttributes sourceAttributes = MediaFactory.MFCreateAttributes(2))
        {
            sourceAttributes.Set(CaptureDeviceAttributeKeys.SourceType,
                CaptureDeviceAttributeKeys.SourceTypeVidcap);
            sourceAttributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, device.Id);
            try
            {
                _source = MediaFactory.MFCreateDeviceSource(sourceAttributes);
            }
            catch (Exception e)
            {
                throw HResultMapper.ToException(e, DeviceKind.VideoCapture,
                    DeviceOperation.Open, device.Name);
            }
        }

        // Must run before the reader exists: the reader takes the source's current native type as
        // its input.
        SelectNativeType(format);

        // Kept in a field so the native callback object outlives the reader that calls into it.
        _callback = new SourceReaderCallback(this);
        using (IMFAttributes readerAttributes = MediaFactory.MFCreateAttributes(5))
        {
            // Setting the async callback switches the reader into asynchronous mode; ReadSample
            // then returns at once and results arrive in OnReadSample.
            int hr = NativeCom.AttributesSetUnknown(readerAttributes.NativePointer,
                MfAttributeKeys.SourceReaderAsyncCallback, _callback.Pointer);
            if (hr < 0)
            {
                throw HResultMapper.ToException(hr, DeviceKind.VideoCapture,
                    DeviceOperation.Open, device.Name);
            }

            if (deviceManager is not null)
            {
                // With a D3D manager, decoding and conversion may run on the GPU and samples carry
                // DXGI surfaces.
                readerAttributes.Set(MfAttributeKeys.SourceReaderD3DManager,
                    (SharpGen.Runtime.IUnknown)deviceManager);
            }

            readerAttributes.Set(MfAttributeKeys.ReadWriteEnableHardwareTransforms, 1u);
            readerAttributes.Set(MfAttributeKeys.LowLatency, 1u);
            // The reader leaves the source running on its own release; Dispose shuts the
            // source down itself.
            readerAttributes.Set(MfAttributeKeys.SourceReaderDisconnectMediaSourceOnShutdown, 1u);

            try
            {
                // From the media source: the source advertises exactly its NATIVE types.
                _reader = MediaFactory.MFCreateSourceReaderFromMediaSource(_source, readerAttributes);
            }
            catch (Exception e)
            {
                throw HResultMapper.ToException(e, DeviceKind.VideoCapture,
                    DeviceOperation.Open, device.Name);
            }
        }

        try
        {
            // Deselecting everything first leaves only the video stream delivering; failure is
            // logged because capture still works with extra streams selected.
            _reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            _reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
        }
        catch (Exception e)
        {
            Logger.Warning(e, "Could not restrict stream selection ({HResult})",
                HResultFormatter.Format(e.HResult));
        }

        // SetCurrentMediaType selects the reader's OUTPUT: a compressed format is
        // requested as NV12, so the reader decodes it.
        using (IMFMediaType output = MediaFactory.MFCreateMediaType())
        {
            // Uncompressed formats keep their own subtype, so no conversion is inserted; only
            // compressed ones go through a decoder.
            Guid subtype = format.IsCompressed ? VideoSubtypes.Nv12 : format.SubtypeGuid;
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            output.Set(MediaTypeAttributeKeys.Subtype, subtype);
            output.Set(MediaTypeAttributeKeys.FrameSize,
                Pack((uint)format.Width, (uint)format.Height));
            output.Set(MediaTypeAttributeKeys.FrameRate,
                Pack(format.FrameRate.Numerator, format.FrameRate.Denominator));

            try
            {
                // No fallback: if the reader refuses this type, opening fails instead of trying
                // another format.
                _reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, output);
            }
            catch (Exception e)
            {
                // E_FAIL is reported as MF_E_INVALIDMEDIATYPE; no other format is tried.
                int code = e.HResult == HResults.E_FAIL
                    ? HResults.MF_E_INVALIDMEDIATYPE
                    : e.HResult;
                throw HResultMapper.ToException(code, DeviceKind.VideoCapture,
                    DeviceOperation.Open, device.Name, e);
            }
        }

        // What the renderer gets is what the reader IS.
        using (IMFMediaType current = _reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream))
        {
            // Read back rather than derived from the request, since the reader may fill in stride
            // and other attributes.
            Output = ReadOutput(current, format);
        }

        Logger.Information(
            "Opened {Device}: native {Native} (index {Index}) → output {Subtype} {Width}×{Height}, stride {Stride}, D3D manager {Manager}",
            device.Name, format,
            format.NativeIndex, Output.Subtype, Output.Width, Output.Height,
            Output.DefaultStride, deviceManager is null ? "no" : "yes");
    }

    /// <summary>
    /// Walks the source's presentation descriptor down to the first video stream and
    /// makes the offered native type that matches the format the stream's current type.
    /// Identification is by subtype + frame size + rate, which IS the key of a
    /// catalog entry.
    /// </summary>
    private void SelectNativeType(VideoFormat format)
    {
        IMFPresentationDescriptor? descriptor = null;
        try
        {
            descriptor = _source!.CreatePresentationDescriptor();
            // Only the first video stream is used; any later video stream is never considered.
            for (int stream = 0; stream < descriptor.StreamDescriptorCount; stream++)
            {
                descriptor.GetStreamDescriptorByIndex(stream, out _, out IMFStreamDescriptor streamDescriptor);
                using (streamDescriptor)
                {
                    using IMFMediaTypeHandler typeHandler = streamDescriptor.MediaTypeHandler;
                    if (typeHandler.MajorType != MediaTypeGuids.Video)
                    {
                        continue;
                    }

                    int count = typeHandler.MediaTypeCount;
                    for (int typeIndex = 0; typeIndex < count; typeIndex++)
                    {
                        using IMFMediaType type = typeHandler.GetMediaTypeByIndex(typeIndex);
                        if (!Matches(type, format))
                        {
                            continue;
                        }

                        // Sets the source's native type, which decides what the camera actually
                        // sends over the wire.
                        typeHandler.CurrentMediaType = type;
                        Logger.Debug("Native type {Index} selected on the source", typeIndex);
                        return;
                    }

                    // Reached when the first video stream offers no match: no later stream is
                    // tried.
                    throw new FormatNotSupportedException(DeviceKind.VideoCapture,
                        HResults.MF_E_INVALIDMEDIATYPE,
                        $"Format {format} is not offered by the device anymore",
                        _deviceName);
                }
            }

            throw new FormatNotSupportedException(DeviceKind.VideoCapture,
                HResults.MF_E_INVALIDMEDIATYPE,
                "The device has no video stream", _deviceName);
        }
        catch (SharpGen.Runtime.SharpGenException e)
        {
            throw HResultMapper.ToException(e, DeviceKind.VideoCapture,
                DeviceOperation.Open, _deviceName);
        }
        finally
        {
            descriptor?.Dispose();
        }
    }
}
