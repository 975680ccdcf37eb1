/*
 * Shows captured video in the projection window through a flip-discard swap chain driven by a
 * dedicated render thread. The constructor builds the swap chain, shaders, constant buffers and
 * uploader, and `Start` launches the loop. The loop sleeps on stop, resize and frame-published
 * handles, then applies resizes and live-setting changes. It uploads the newest frame from the
 * mailbox and either draws it directly or converts it once into an RGB delay slot and shows
 * whichever slot is due. It waits on the frame-latency object before drawing and presenting. A
 * lost device on Present ends the loop and raises `Failed` on a thread-pool thread.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Stats;
using ThunderScreen.Logic.Threading;
using ThunderScreen.Logic.Video;
using ThunderScreen.Video.Capture;
using ThunderScreen.Video.Native;
using ThunderScreen.Video.Window;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ThunderScreen.Video.Rendering;

/// <summary>
/// Presents the latest captured video into the projection window with a flip-model
/// swap chain ordered by the waitable object.
/// </summary>
internal sealed class D3DRenderer : IDisposable
{
    /// <summary>
    /// Passed both at creation and to ResizeBuffers, so the swap chain keeps two buffers across
    /// every resize.
    /// </summary>
    private const uint BufferCount = 2;
    /// <summary>
    /// Delay-slot textures are created with this same BGRA format, so a converted slot and the back
    /// buffer hold pixels alike.
    /// </summary>
    private const Format BackBufferFormat = Format.B8G8R8A8_UNorm;

    private readonly GpuDevice _gpu;
    private readonly ProjectionWindow _window;
    private readonly LatestWinsMailbox<CapturedFrame> _mailbox;
    private readonly CaptureOutputFormat _format;
    private readonly LiveVideoSettings _live;
    private readonly VideoCounters _counters;
    private readonly LatencyWindow _latency;
    /// <summary>
    /// Recomputed in ApplyLiveSettings from the resolved color space; UpdateConstants copies it
    /// into both constant buffers, so it must be set before UpdateConstants runs.
    /// </summary>
    private YuvToRgbCoefficients _coefficients;
    /// <summary>
    /// Computed once in the constructor and reused by ResizeBuffers, so resized buffers keep the
    /// waitable-object flag and, where supported, the tearing flag from creation.
    /// </summary>
    private readonly SwapChainFlags _swapChainFlags;

    /// <summary>
    /// Manual reset: once set it stays signaled, so every later WaitAny sees the stop request.
    /// </summary>
    private readonly ManualResetEvent _stop = new(false);
    /// <summary>
    /// Auto reset: WaitAny clears it when it reports index 1, so each Set yields one ApplyResize.
    /// </summary>
    private readonly AutoResetEvent _resize = new(false);
    private readonly WaitHandle[] _waitHandles;

    private IDXGISwapChain2? _swapChain;
    /// <summary>
    /// Native handle obtained from the swap chain; Dispose closes it once and zeroes it.
    /// </summary>
    private nint _frameLatencyHandle;
    private ID3D11RenderTargetView? _renderTarget;
    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11SamplerState? _sampler;
    private ID3D11Buffer? _constants;
    /// <summary>
    /// Holds the same conversion as _constants but with UVs covering the whole source; only
    /// ConvertIntoDelaySlot binds it.
    /// </summary>
    private ID3D11Buffer? _convertConstants;
    /// <summary>
    /// Stays null when the format's own pixel shader is already PsRgb; the RgbShader property then
    /// falls back to _pixelShader.
    /// </summary>
    private ID3D11PixelShader? _rgbShader;
    /// <summary>
    /// Both entries are null; binding this array clears shader-resource slots 0 and 1 after a draw.
    /// </summary>
    private readonly ID3D11ShaderResourceView[] _nullViews = new ID3D11ShaderResourceView[2];

    // Video delay: a single conversion on the way in; at each vsync the choice is
    // between going on capturing and showing an image whose delay is over,
    // never a fresh one.
    private DelaySchedule? _delaySchedule;
    private ID3D11Texture2D[] _delayTextures = [];
    private ID3D11RenderTargetView[] _delayTargets = [];
    private ID3D11ShaderResourceView[][] _delayViews = [];
    /// <summary>
    /// -1 means no slot has come due yet; DrawDelayed then presents a black frame. Reset to -1
    /// whenever the delay buffer is released.
    /// </summary>
    private int _shownDelaySlot = -1;
    /// <summary>
    /// Starts at 0, so a delay setting of 0 makes ApplyVideoDelay return at once without building
    /// anything.
    /// </summary>
    private int _delayMs;
    /// <summary>
    /// The delay in Stopwatch ticks, used to compare against frame arrival timestamps.
    /// </summary>
    private long _delayTicks;

    /// <summary>
    /// Starts at -1 so the constructor's call to ApplyLiveSettings applies the settings, unless the
    /// settings version is itself -1.
    /// </summary>
    private int _liveVersion = -1;
    private FrameUploader? _uploader;
    private Thread? _thread;
    private int _width;
    private int _height;
    /// <summary>
    /// Written by the message thread in RequestResize and read by the render thread in ApplyResize;
    /// only the latest pair is applied.
    /// </summary>
    private int _pendingWidth;
    private int _pendingHeight;
    /// <summary>
    /// Set by UpdateConstants from the scaling placement; Draw and DrawDelayed both use it.
    /// </summary>
    private Viewport _viewport;

    /// <summary>
    /// Raised from a thread-pool thread by ReportFailure, never from the render thread.
    /// </summary>
    public event Action<Exception>? Failed;

    /// <summary>How frames reach the GPU: as DXGI textures, as CPU copies or a mix of both.</summary>
    public string UploadPathDescription
    {
        get
        {
            // Both counters are cumulative, so the label turns into the mixed one once both paths
            // have been used even once.
            long gpu = _counters.GpuUploads.Value;
            long cpu = _counters.CpuUploads.Value;
            return gpu > 0 && cpu == 0 ? "GPU (DXGI)"
                : cpu > 0 && gpu == 0 ? "CPU (copia)"
                : gpu == 0 && cpu == 0 ? "—"
                : "mixto";
        }
    }

    /// <summary>
    /// Set on the render thread by ApplyLiveSettings, and also during construction.
    /// </summary>
    public EffectiveColorSpace ColorSpace { get; private set; }

    public D3DRenderer(
        GpuDevice gpu,
        ProjectionWindow window,
        LatestWinsMailbox<CapturedFrame> mailbox,
        CaptureOutputFormat format,
        LiveVideoSettings live,
        VideoCounters counters,
        LatencyWindow latency)
    {
        _gpu = gpu;
        _window = window;
        _mailbox = mailbox;
        _format = format;
        _live = live;
        _counters = counters;
        _latency = latency;
        // Tearing is requested only when the GPU reports support; Present uses AllowTearing only
        // under the same condition.
        _swapChainFlags = SwapChainFlags.FrameLatencyWaitableObject
            | (gpu.TearingSupported ? SwapChainFlags.AllowTearing : SwapChainFlags.None);
        // The array order fixes the WaitAny indices that RenderLoop tests: 0 is stop and 1 is
        // resize.
        _waitHandles = [_stop, _resize, _mailbox.PublishedEvent];

        // If anything fails while building the device-bound pipeline, release it
        // here (it is rebuilt on the next attempt).
        try
        {
            // The order matters: the pipeline needs the device, and ApplyLiveSettings writes into
            // the constant buffers made by CreatePipeline and may allocate delay slots.
            CreateSwapChain();
            CreatePipeline();
            _uploader = new FrameUploader(gpu.Device, gpu.Context, format, counters);
            ApplyLiveSettings();
        }
        catch
        {
            // Dispose copes with members still null: Stop only sets the event when no thread
            // exists, and SafeDispose skips nulls.
            Dispose();
            throw;
        }
    }

    public void Start()
    {
        // A background thread does not keep the process alive if Stop is never called.
        _thread = new Thread(RenderLoop)
        {
            IsBackground = true,
            Name = "Render",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    /// <summary>Requests a resize from the message thread; applied on the render thread.</summary>
    public void RequestResize(int width, int height)
    {
        // Both sizes are written before the event is Set, so the render thread, once woken, reads
        // the new pair. A second request before it wakes overwrites the first.
        Volatile.Write(ref _pendingWidth, width);
        Volatile.Write(ref _pendingHeight, height);
        try
        {
            _resize.Set();
        }
        catch (ObjectDisposedException)
        {
            // The window closed just as a resize arrived; nothing to resize.
        }
    }

    /// <summary>Stops the render thread, waiting up to 3 s for it to end.</summary>
    public void Stop()
    {
        try
        {
            // Set on a disposed event throws ObjectDisposedException, which means Dispose already
            // ran and the thread has been stopped.
            _stop.Set();
        }
        catch (ObjectDisposedException)
        {
            return; // already stopped
        }

        // _thread is null if Start never ran; Join returns false when the loop is still busy after
        // 3 s, and only a warning follows.
        if (_thread != null && !_thread.Join(TimeSpan.FromSeconds(3)))
        {
            Logger.Warning("Render thread did not stop within 3 s");
        }
    }

    /// <summary>Presents a black frame from the calling (message) thread. Used when no
    /// valid projection format exists yet, so the window is never left undefined.</summary>
    public void PresentBlack()
    {
        try
        {
            // Either may be null after a failed construction or after Dispose.
            if (_swapChain == null || _renderTarget == null)
            {
                return;
            }
            _gpu.Context.OMSetRenderTargets(_renderTarget);
            _gpu.Context.ClearRenderTargetView(_renderTarget, new Color4(0f, 0f, 0f, 1f));
            // Sync interval 0 shows the frame without waiting for vsync.
            _swapChain.Present(0, PresentFlags.None);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Could not present the black frame");
        }
    }

    public void Dispose()
    {
        // Stopping first means the render thread no longer touches any of the resources released
        // below, unless the Join timed out.
        Stop();
        SafeDispose(_uploader);
        ReleaseDelayBuffer();
        SafeDispose(_convertConstants);
        SafeDispose(_rgbShader);
        SafeDispose(_constants);
        SafeDispose(_sampler);
        SafeDispose(_pixelShader);
        SafeDispose(_vertexShader);
        SafeDispose(_renderTarget);
        // Release the current views before the swap chain goes (no view survives
        // a failure during startup or capture teardown).
        try
        {
            // ClearState unbinds every view and buffer from the pipeline, so none still refers to
            // the swap chain's buffers when it is released.
            _gpu.Context.ClearState();
            _gpu.Context.Flush();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "ClearState/Flush before releasing the swap chain failed");
        }
        if (_frameLatencyHandle != 0)
        {
            NativeWindow.CloseHandle(_frameLatencyHandle);
            _frameLatencyHandle = 0;
        }
        SafeDispose(_swapChain);
        _uploader = null;
        _renderTarget = null;
        _swapChain = null;
        // Disposed last; later calls to Stop or RequestResize hit ObjectDisposedException and
        // return quietly.
        _stop.Dispose();
        _resize.Dispose();
    }

    // Safe-Dispose discipline: releasing must not mask the path that fails.
    private static void SafeDispose(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Dispose failed");
        }
    }

    /// <summary>
    /// Compiles one entry point of the shared HLSL source for a given profile. It throws with the
    /// compiler's log on failure; the using blocks release both blobs on every path.
    /// </summary>
    private static byte[] Compile(string entryPoint, string profile)
    {
        SharpGen.Runtime.Result result = Vortice.D3DCompiler.Compiler.Compile(
            ShaderSource.Code, entryPoint, "ThunderScreen.hlsl", profile, out var blob, out var errors);
        using (blob)
        using (errors)
        {
            if (result.Failure || blob == null)
            {
                string message = errors?.AsString() ?? "unknown error";
                throw new InvalidOperationException($"Shader {entryPoint} ({profile}) failed to compile: {message}");
            }
            return blob.AsBytes();
        }
    }

    private void CreateSwapChain()
    {
        // A zero-sized client area cannot back a swap chain, so each side is at least 1.
        _width = Math.Max(1, _window.ClientWidth);
        _height = Math.Max(1, _window.ClientHeight);

        var description = new SwapChainDescription1
        {
            Width = (uint)_width,
            Height = (uint)_height,
            Format = BackBufferFormat,
            Stereo = false,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = BufferCount,
            Scaling = Scaling.None,
            SwapEffect = SwapEffect.FlipDiscard,
            AlphaMode = AlphaMode.Ignore,
            Flags = _swapChainFlags,
        };

        // The interface returned here is released at the end of the method; QueryInterface hands
        // _swapChain its own reference.
        using var created = _gpu.Factory.CreateSwapChainForHwnd(_gpu.Device, _window.Handle, description);
        _swapChain = created.QueryInterface<IDXGISwapChain2>();
        // One queued frame: low latency and even pacing.
        _swapChain.MaximumFrameLatency = 1;
        // Becomes signaled when the swap chain can accept another frame; the render loop waits on
        // it before each draw.
        _frameLatencyHandle = _swapChain.FrameLatencyWaitableObject;
        // Stops DXGI from switching the window to exclusive fullscreen on Alt+Enter.
        _gpu.Factory.MakeWindowAssociation(_window.Handle, WindowAssociationFlags.IgnoreAltEnter);
        CreateRenderTarget();
        Logger.Information(
            "Swap chain: flip discard, {Width}×{Height}, flags {Flags}",
            _width,
            _height,
            _swapChainFlags);
    }

    private void CreateRenderTarget()
    {
        // The back buffer is released at the end of the method; the render target view keeps its
        // own reference to it.
        using var backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        _renderTarget = _gpu.Device.CreateRenderTargetView(backBuffer);
    }

    private void CreatePipeline()
    {
        _vertexShader = _gpu.Device.CreateVertexShader(Compile("VsMain", "vs_5_0"));
        // NV12 and YUY2 get dedicated decoders; any other subtype is treated as RGB.
        string pixelEntry = _format.Subtype switch
        {
            VideoSubtype.Nv12 => "PsNv12",
            VideoSubtype.Yuy2 => "PsYuy2",
            _ => "PsRgb",
        };
        _pixelShader = _gpu.Device.CreatePixelShader(Compile(pixelEntry, "ps_5_0"));
        _sampler = _gpu.Device.CreateSamplerState(SamplerDescription.LinearClamp);
        // A second, plain RGB shader is needed only when the main one does YUV conversion, because
        // delay slots already hold RGB.
        _rgbShader = pixelEntry == "PsRgb" ? null : _gpu.Device.CreatePixelShader(Compile("PsRgb", "ps_5_0"));
        // Sized to ShaderParams, and dynamic with CPU write so WriteConstants can Map it with
        // WriteDiscard.
        var description = new BufferDescription(
            (uint)Marshal.SizeOf<ShaderParams>(),
            BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic,
            CpuAccessFlags.Write);
        _constants = _gpu.Device.CreateBuffer(in description);
        _convertConstants = _gpu.Device.CreateBuffer(in description);
    }

    /// <summary>Converter for the delay path: straight decode as RGB, never the frame's
    /// own conversion, so delayed slots keep their colors (CICP resolve).</summary>
    private ID3D11PixelShader RgbShader => _rgbShader ?? _pixelShader!;

    /// <summary>
    /// Recomputes where the source lands in the window and rewrites both constant buffers.
    /// ApplyLiveSettings calls it after scaling or color changes, and ApplyResize after the window
    /// size changes.
    /// </summary>
    private void UpdateConstants()
    {
        ScaledPlacement placement = ScalingCalculator.Compute(
            _format.Width,
            _format.Height,
            _width,
            _height,
            _live.Scaling,
            _format.Native.PixelAspectNumerator,
            _format.Native.PixelAspectDenominator);

        // Each side is clamped to at least 1 so a degenerate placement never yields a zero-sized
        // viewport.
        _viewport = new Viewport(
            placement.Destination.X,
            placement.Destination.Y,
            Math.Max(1, placement.Destination.Width),
            Math.Max(1, placement.Destination.Height));

        // The same twelve coefficients go to both buffers, so direct and delayed output use one
        // color conversion.
        YuvToRgbCoefficients c = _coefficients;
        var shaderParams = new ShaderParams
        {
            R0 = c.R0,
            R1 = c.R1,
            R2 = c.R2,
            R3 = c.R3,
            G0 = c.G0,
            G1 = c.G1,
            G2 = c.G2,
            G3 = c.G3,
            B0 = c.B0,
            B1 = c.B1,
            B2 = c.B2,
            B3 = c.B3,
            UvX = placement.SourceUv.X,
            UvY = placement.SourceUv.Y,
            UvWidth = placement.SourceUv.Width,
            UvHeight = placement.SourceUv.Height,
            SrcWidth = _format.Width,
            SrcHeight = _format.Height,
            InvSrcWidth = 1f / _format.Width,
            InvSrcHeight = 1f / _format.Height,
        };
        WriteConstants(_constants!, shaderParams);

        // Same conversion for the delay chain, sampling the whole slot.
        shaderParams.UvX = 0f;
        shaderParams.UvY = 0f;
        shaderParams.UvWidth = 1f;
        shaderParams.UvHeight = 1f;
        WriteConstants(_convertConstants!, shaderParams);
    }

    private void WriteConstants(ID3D11Buffer buffer, ShaderParams shaderParams)
    {
        // WriteDiscard gives a fresh region each time. If Map fails, the buffer quietly keeps its
        // previous contents.
        if (_gpu.Context.Map(buffer, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None, out MappedSubresource mapped).Success)
        {
            // Copies the whole struct in one store, so ShaderParams' layout must match the
            // shader's constant buffer.
            unsafe
            {
                *(ShaderParams*)mapped.DataPointer = shaderParams;
            }
            _gpu.Context.Unmap(buffer, 0);
        }
    }

    /// <summary>Rebuilds the delay buffer when the setting changed; off when ≤ 0.</summary>
    private void ApplyVideoDelay()
    {
        // Only a change of value rebuilds the buffer; other live-setting changes leave existing
        // slots intact.
        int delayMs = _live.VideoDelayMs;
        if (delayMs == _delayMs)
        {
            return;
        }
        // Old slots go first, so a change of delay always restarts with an empty schedule.
        ReleaseDelayBuffer();
        _delayMs = delayMs;
        // Worked example: 120 ms at a Stopwatch frequency of 10,000,000 Hz gives 120 × 10,000,000
        // / 1000 = 1,200,000 ticks.
        _delayTicks = delayMs * Stopwatch.Frequency / 1000;
        if (delayMs <= 0)
        {
            Logger.Information("Video delay off");
            return;
        }
        // A missing or zero frame rate is treated as 1 fps so the slot count is still computed.
        double fps = Math.Max(1.0, _format.Native.FrameRate.ToDouble());
        // Never more than 48 slots, whatever the delay and frame rate.
        int slots = Math.Min(48, DelaySchedule.SlotsFor(delayMs, fps));
        try
        {
            // _delaySchedule is assigned only after every slot exists, so a failure part way
            // leaves it null and the render loop draws without delay.
            _delayTextures = new ID3D11Texture2D[slots];
            _delayTargets = new ID3D11RenderTargetView[slots];
            _delayViews = new ID3D11ShaderResourceView[slots][];
            // Slots match the source size, not the window, and can be both drawn into by the
            // conversion and sampled by DrawDelayed.
            var description = new Texture2DDescription(
                Format.B8G8R8A8_UNorm,
                (uint)_format.Width,
                (uint)_format.Height,
                1,
                1,
                BindFlags.ShaderResource | BindFlags.RenderTarget,
                ResourceUsage.Default,
                CpuAccessFlags.None);
            for (int i = 0; i < slots; i++)
            {
                _delayTextures[i] = _gpu.Device.CreateTexture2D(description);
                _delayTargets[i] = _gpu.Device.CreateRenderTargetView(_delayTextures[i]);
                // Each view sits in a one-element array so it can be passed straight to
                // PSSetShaderResources.
                _delayViews[i] = [_gpu.Device.CreateShaderResourceView(_delayTextures[i])];
            }
            _delaySchedule = new DelaySchedule(slots);
            Logger.Information(
                "Video delay {Delay} ms: {Slots} RGB slots of {Width}×{Height}",
                delayMs,
                slots,
                _format.Width,
                _format.Height);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Could not create the video delay buffer ({HResult}); showing without delay", HResultFormatter.Format(ex.HResult));
            ReleaseDelayBuffer();
        }
    }

    /// <summary>
    /// Views and targets are released before the textures they refer to. The arrays are then
    /// emptied, so a second call finds nothing to release.
    /// </summary>
    private void ReleaseDelayBuffer()
    {
        foreach (ID3D11ShaderResourceView[] views in _delayViews)
        {
            foreach (ID3D11ShaderResourceView view in views)
            {
                SafeDispose(view);
            }
        }
        foreach (ID3D11RenderTargetView target in _delayTargets)
        {
            SafeDispose(target);
        }
        foreach (ID3D11Texture2D texture in _delayTextures)
        {
            SafeDispose(texture);
        }
        _delayViews = Array.Empty<ID3D11ShaderResourceView[]>();
        _delayTargets = Array.Empty<ID3D11RenderTargetView>();
        _delayTextures = Array.Empty<ID3D11Texture2D>();
        _delaySchedule = null;
        // Prevents DrawDelayed from indexing a slot that no longer exists.
        _shownDelaySlot = -1;
    }

    /// <summary>Applies any changed live settings; true when something that needs a redraw changed.</summary>
    private bool ApplyLiveSettings()
    {
        // A single version number covers all live settings; an unchanged version skips every step
        // below.
        int version = _live.Version;
        if (version == _liveVersion)
        {
            return false;
        }
        _liveVersion = version;
        // The delay is applied first; the coefficients are computed before UpdateConstants because
        // UpdateConstants copies them into the buffers.
        ApplyVideoDelay();
        ColorSpace = ColorSpaceResolver.Resolve(_format.Native, _live.Matrix, _live.Range);
        _coefficients = YuvToRgbCoefficients.Compute(ColorSpace.Matrix, ColorSpace.Range);
        UpdateConstants();
        Logger.Information("Render settings: scaling {Scaling}, present {Present}, color {Color}", _live.Scaling, _live.PresentMode, ColorSpace.Describe());
        return true;
    }

    private void ApplyResize()
    {
        // Read on the render thread; the values may be newer than the request that set _resize.
        int width = Volatile.Read(ref _pendingWidth);
        int height = Volatile.Read(ref _pendingHeight);
        // Zero sizes, as from a minimized window, and an unchanged size leave the swap chain
        // alone.
        if (width <= 0 || height <= 0 || (width == _width && height == _height))
        {
            return;
        }
        // The render target and every old view must be gone before the buffers resize.
        _gpu.Context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        // The swap chain's buffers cannot resize while a view of them still exists.
        _renderTarget?.Dispose();
        _renderTarget = null;
        // Flush makes the context let go of the released view before ResizeBuffers runs.
        _gpu.Context.Flush();

        // Format.Unknown keeps the existing back-buffer format.
        var result = _swapChain!.ResizeBuffers(BufferCount, (uint)width, (uint)height, Format.Unknown, _swapChainFlags);
        if (result.Failure)
        {
            // Device-removed is reported by Present and handled by the render loop;
            // a rejected resize leaves the old buffers in use.
            Logger.Warning("ResizeBuffers({Width}×{Height}) failed: {HResult}", width, height, HResultFormatter.Format(result.Code));
        }
        else
        {
            _width = width;
            _height = height;
        }

        // Recreated in both outcomes, because the old view was already released above.
        CreateRenderTarget();
        UpdateConstants();
    }

    /// <summary>
    /// Runs on the render thread until stopped or the device is lost. Each pass: wait, apply resize
    /// and settings, take and upload a frame, feed or read the delay chain, then wait on the
    /// latency object, draw, present and record latency.
    /// </summary>
    private void RenderLoop()
    {
        // Registers the thread with the multimedia scheduler; a zero handle means registration
        // failed, and the loop runs anyway.
        nint mmcss = NativeMmcss.Enter("Games");
        Logger.Information("Render thread started (MMCSS {Mmcss})", mmcss != 0 ? "Games" : "unavailable");
        // Starts true so the first pass presents even with no frame yet, painting the window
        // black.
        bool present = true;
        long lastReport = 0;
        // Used only to log the first captured frame and the first presented frame once each.
        bool firstFrame = false;
        bool firstFramePresented = false;
        try
        {
            while (true)
            {
                // Without inputs the thread sleeps on _stop / PublishedEvent / _resize
                // (never polls). With a delay pending, it also wakes at the next
                // due instant; that wakeup carries no information.
                int timeoutMs = 250;
                if (_delaySchedule is { } timedSchedule
                    && timedSchedule.TicksUntilNextDue(Stopwatch.GetTimestamp(), _delayTicks) is { } untilDue)
                {
                    // Worked example: 123,456 ticks at 10,000,000 Hz gives 12 ms, plus 1 gives 13
                    // ms. The clamp keeps waits between 1 and 250 ms.
                    timeoutMs = (int)Math.Clamp(untilDue * 1000 / Stopwatch.Frequency + 1, 1, 250);
                }
                // Handle order decides priority: index 0 is stop, 1 is a resize and 2 is a
                // published frame. WaitAny reports the lowest signaled index, so a stop request
                // wins over everything and a resize over frames that keep arriving; the frame
                // event stays set for the next wait. A timeout or a frame wakeup falls through to
                // the same handling below.
                int signaled = WaitHandle.WaitAny(_waitHandles, timeoutMs);
                if (signaled == 0)
                {
                    break; // stop
                }
                // No else: after a resize the pass goes on, so a frame that arrived meanwhile is
                // still taken and drawn.
                if (signaled == 1)
                {
                    ApplyResize(); // resize changes the client area: repaint it
                    present = true;
                }
                if (ApplyLiveSettings())
                {
                    present = true;
                }

                // Returns null when nothing new was published since the last take.
                CapturedFrame? frame = _mailbox.TryTake();
                long chosenArrival = 0;
                if (frame != null)
                {
                    // Copied before Release, because the frame must not be read after it goes back
                    // to the mailbox.
                    chosenArrival = frame.ArrivalTicks;
                    try
                    {
                        // A false result means the frame is skipped; the uploader keeps whatever
                        // content it already had.
                        bool uploaded = _uploader!.Upload(frame.Sample);
                        if (!firstFrame)
                        {
                            firstFrame = true;
                            Logger.Information("First captured frame reached the renderer: upload {Result}, path {Path}", uploaded ? "ok" : "FAILED (frame skipped)", UploadPathDescription);
                        }
                    }
                    finally
                    {
                        // Returned to the mailbox whether Upload succeeds or throws.
                        _mailbox.Release(frame);
                    }
                }

                // With a delay the fresh frame goes into the buffer (converted
                // once), then the chain shows what is already overdue; without
                // one the fresh frame is shown directly.
                bool delayed = _delaySchedule is not null;
                // Without a delay, a fresh frame alone counts as content to present.
                bool hasPresentContent = frame is not null;
                if (delayed)
                {
                    // Only a frame that left the uploader with content is stored, so a failed
                    // first upload never fills a slot.
                    if (frame is not null && _uploader!.HasContent)
                    {
                        int slot = _delaySchedule!.Push(chosenArrival);
                        ConvertIntoDelaySlot(slot);
                    }
                    // A negative result means no slot is due yet. The slot shown earlier stays in
                    // _shownDelaySlot and is drawn again on a forced present.
                    int due = _delaySchedule!.TakeDue(Stopwatch.GetTimestamp(), _delayTicks);
                    hasPresentContent = due >= 0;
                    if (due >= 0)
                    {
                        _shownDelaySlot = due;
                        // The latency base is the instant the slot came due. Example: arrival at
                        // T, delay 100 ms, present at T + 103 ms records 3 ms, so the configured
                        // delay is left out.
                        chosenArrival = _delaySchedule.ArrivalOf(due) + _delayTicks;
                    }
                }

                // Nothing new to show and no repaint forced: go back to waiting without
                // presenting.
                if (!hasPresentContent && !present)
                {
                    continue;
                }

                // Ordering (NVIDIA): never present before the displayed content is
                // available. The waitable object caps the queue at one frame.
                NativeWindow.WaitForSingleObject(_frameLatencyHandle, 500);

                // The delayed path always goes through DrawDelayed, even on a forced repaint with
                // no slot due.
                if (delayed)
                {
                    DrawDelayed();
                }
                else
                {
                    Draw();
                }

                // VSync waits one interval; otherwise it presents at once, with tearing allowed
                // only in fullscreen on GPUs that support it.
                var result = _live.PresentMode == PresentMode.VSync
                    ? _swapChain!.Present(1, PresentFlags.None)
                    : _swapChain!.Present(0, _gpu.TearingSupported && _window.IsFullscreen ? PresentFlags.AllowTearing : PresentFlags.None);
                if (result.Failure)
                {
                    int hr = result.Code;
                    // Only a device-lost class ends the loop; other failures are logged and the
                    // loop keeps running.
                    if (HResultMapper.Classify(hr, DeviceKind.Gpu, DeviceOperation.Present) == DeviceErrorCategory.GpuDeviceLost)
                    {
                        ReportFailure(hr);
                        break;
                    }
                    long now = Stopwatch.GetTimestamp();
                    // Logs at most one present failure per second. lastReport starts at 0, so the
                    // first failure is always logged.
                    if (Stopwatch.GetElapsedTime(lastReport, now) > TimeSpan.FromSeconds(1))
                    {
                        lastReport = now;
                        Logger.Warning("Present failed: {HResult}", HResultFormatter.Format(hr));
                    }
                }
                else
                {
                    if (hasPresentContent)
                    {
                        _counters.FramesPresented.Increment();
                        // Clamped at 0 so the latency is never recorded as negative.
                        long endToEnd = Math.Max(0, Stopwatch.GetTimestamp() - chosenArrival);
                        _counters.RecordLatency(endToEnd);
                        _latency.Add(endToEnd);
                        if (!firstFramePresented && _uploader!.HasContent)
                        {
                            firstFramePresented = true;
                            Logger.Information(
                                "First frame presented ({Width}×{Height} window, viewport {X},{Y} {VW}×{VH})",
                                _width,
                                _height,
                                _viewport.X,
                                _viewport.Y,
                                _viewport.Width,
                                _viewport.Height);
                        }
                    }
                    // Cleared only after a successful present, so a failed one is retried on the
                    // next pass.
                    present = false;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Render loop failed ({HResult})", HResultFormatter.Format(ex.HResult));
            // Any exception ends the thread; the failure is reported with the exception's HRESULT.
            ReportFailure(ex.HResult);
        }
        // Reached on stop, on device loss and after an exception, so the MMCSS registration is
        // always undone.
        NativeMmcss.Leave(mmcss);
        Logger.Information("Render thread stopped");
    }

    /// <summary>Converts the fresh frame into a delay-chain RGB slot. Same pipeline
    /// state as Draw (VS, CB0 full-UV, linear sampler); the chain stays read-only
    /// afterwards thanks to the unbinding.</summary>
    private void ConvertIntoDelaySlot(int slot)
    {
        ID3D11DeviceContext context = _gpu.Context;
        // The slot becomes the render target; binding the back buffer in DrawDelayed later unbinds
        // it, so it can be read.
        context.OMSetRenderTargets(_delayTargets[slot]);
        // The viewport spans the whole slot at source size, so the full source fills it without
        // the window's letterboxing.
        context.RSSetViewport(new Viewport(0, 0, _format.Width, _format.Height));
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        // Full-UV constants: the slot receives the entire source image, and scaling happens only
        // when the slot is shown.
        context.VSSetConstantBuffer(0, _convertConstants);
        // The format's own shader does the YUV conversion here, once per frame on entry to the
        // chain.
        context.PSSetShader(_pixelShader);
        context.PSSetConstantBuffer(0, _convertConstants);
        context.PSSetSampler(0, _sampler);
        context.PSSetShaderResources(0, _uploader!.CurrentViews);
        // No vertex buffer or input layout is bound, so the three vertices come from the vertex
        // shader alone.
        context.Draw(3, 0);
        context.PSSetShaderResources(0, _nullViews);
    }

    /// <summary>Presents the slot chosen by the delay rule as plain RGB.</summary>
    private void DrawDelayed()
    {
        ID3D11DeviceContext context = _gpu.Context;
        // Clearing first means a pass with no slot due still presents solid black.
        context.OMSetRenderTargets(_renderTarget);
        context.ClearRenderTargetView(_renderTarget, new Color4(0f, 0f, 0f, 1f));
        if (_shownDelaySlot < 0)
        {
            return; // delay configured but nothing due yet → black
        }
        context.RSSetViewport(_viewport);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.VSSetConstantBuffer(0, _constants);
        // Slots already hold RGB, so the plain RGB shader is used and the color conversion is not
        // applied twice.
        context.PSSetShader(RgbShader);
        context.PSSetConstantBuffer(0, _constants);
        context.PSSetSampler(0, _sampler);
        // The window viewport and _constants apply the same scaling and cropping as the direct
        // path.
        context.PSSetShaderResources(0, _delayViews[_shownDelaySlot]);
        context.Draw(3, 0);
        context.PSSetShaderResources(0, _nullViews);
    }

    private void Draw()
    {
        ID3D11DeviceContext context = _gpu.Context;
        context.OMSetRenderTargets(_renderTarget);
        context.ClearRenderTargetView(_renderTarget, new Color4(0f, 0f, 0f, 1f));
        // Until the first successful upload, Draw presents only the black clear.
        if (_uploader == null || !_uploader.HasContent)
        {
            return;
        }

        context.RSSetViewport(_viewport);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.VSSetConstantBuffer(0, _constants);
        context.PSSetShader(_pixelShader);
        context.PSSetConstantBuffer(0, _constants);
        context.PSSetSampler(0, _sampler);
        context.PSSetShaderResources(0, _uploader.CurrentViews);
        context.Draw(3, 0);
        // Unbind the source SRVs so the pool can reuse their textures next frame.
        context.PSSetShaderResources(0, _nullViews);
    }

    /// <summary>
    /// Runs the failure report on a pool thread, so a Failed handler that disposes the renderer
    /// waits on the render thread from outside it.
    /// </summary>
    private void ReportFailure(int hresult)
    {
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            var (renderer, code) = state;
            // Maps the HRESULT to an exception that names the adapter; handlers receive it through
            // Failed.
            var exception = HResultMapper.ToException(code, DeviceKind.Gpu, DeviceOperation.Present, renderer._gpu.AdapterName);
            Logger.Error(exception, "Renderer failed");
            renderer.Failed?.Invoke(exception);
        }, (this, hresult), preferLocal: false);
    }

    /// <summary>
    /// Shared by every instance; log entries are tagged with the D3DRenderer context.
    /// </summary>
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<D3DRenderer>();
}
