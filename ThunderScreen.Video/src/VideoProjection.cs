using System.Diagnostics;
using Serilog;
using ThunderScreen.Core.Devices;
using ThunderScreen.Core.Video;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Input;
using ThunderScreen.Logic.Recovery;
using ThunderScreen.Logic.Settings;
using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Stats;
using ThunderScreen.Logic.Threading;
using ThunderScreen.Logic.Video;
using ThunderScreen.Video.Capture;
using ThunderScreen.Video.Native;
using ThunderScreen.Video.Rendering;
using ThunderScreen.Video.Window;

namespace ThunderScreen.Video;

/// <summary>
/// Composition root of the video pipeline.
/// Owns the window, the GPU device, the mailbox, the capture backend and the renderer,
/// and runs their lifetimes on one MTA thread.
///
/// <para>
/// Recovery tears the old pipeline down and then builds <b>complete new</b> objects for it
/// (the GPU device too when its adapter may be gone). No pipeline is ever resurrected.
/// </para>
/// </summary>
public sealed class VideoProjection : IVideoProjection
{
    private static readonly TimeSpan StatsPublishInterval = TimeSpan.FromSeconds(1);
    private const int DefaultClientWidth = 1280;
    private const int DefaultClientHeight = 720;
    private static readonly TimeSpan ReconnectPollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReconnectLogInterval = TimeSpan.FromSeconds(10);
    private const int StatsLogEvery = 5;
    private const int MaxReopenFailures = 5;

    private static readonly ILogger Logger = Serilog.Log.ForContext<VideoProjection>();

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IVideoDeviceEnumerator _enumerator;
    private readonly VideoCounters _counters = new();
    private readonly LatencyWindow _latency = new(256);
    private readonly RestartBudget _budget = new(maxRestarts: 3, window: TimeSpan.FromSeconds(60));
    private long _lastDropped;

    private VideoProjectionRequest? _request;
    private Timer? _reconnectTimer;
    private int _generation;           // invalidates callbacks from a superseded pipeline
    private int _reopenFailures;
    private long _lastReconnectLog;

    // Owned by the projection thread only
    private ProjectionWindow? _window;
    private GpuDevice? _gpu;
    private LatestWinsMailbox<CapturedFrame>? _mailbox;
    private IVideoCaptureBackend? _capture;
    private D3DRenderer? _renderer;
    private Timer? _statsTimer;

    private int _state;
    private long _statsWindowStart, _lastReceived, _lastPresented;
    private int _statsPublications;
    private string _activeFormat = "—", _colorSpace = "—", _adapter = "—";
    private VideoPipelineStats _lastStats = new();
    private int _fullscreenKey = KeyBinding.DefaultFullscreen.VirtualKey;

    /// <summary>Settings the renderer reads each frame. Written once; the fields are individually atomic.</summary>
    public LiveVideoSettings Live { get; } = new();

    public VideoProjection(IVideoDeviceEnumerator enumerator)
    {
        _enumerator = enumerator ?? throw new ArgumentNullException(nameof(enumerator));
    }

    public event EventHandler<VideoProjectionStatusEventArgs>? StatusChanged;

    /// <inheritdoc />
    public event Action<int, KeyModifiers>? KeyPressed;

    /// <inheritdoc />
    public event Action? MouseActivity;

    /// <inheritdoc />
    public event Action<int, int>? ContextMenuRequested;

    /// <inheritdoc />
    public event Action<int>? ContextMenuCommand;

    /// <inheritdoc />
    public nint WindowHandle => _window?.Handle ?? 0;

    public VideoProjectionState State => (VideoProjectionState)Volatile.Read(ref _state);

    public Task StartAsync(VideoProjectionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return MtaThread.Run(() => StartCore(request), "VideoProjection.Start");
    }

    public Task StopAsync() => MtaThread.Run(() => StopCore(VideoProjectionState.Idle), "VideoProjection.Stop");

    /// <inheritdoc />
    public VideoPipelineStats ReadStats() => Volatile.Read(ref _lastStats);

    /// <inheritdoc />
    public bool IsFullscreen => _window?.IsFullscreen ?? false;

    /// <inheritdoc />
    public void ToggleFullscreen() => _window?.ToggleFullscreen();

    /// <inheritdoc />
    public void ShowContextMenu(IReadOnlyList<ContextMenuItem> items, int x, int y)
        => _window?.ShowContextMenu(items, x, y);

    /// <inheritdoc />
    public void MoveToMonitor(MonitorInfo monitor) => _window?.MoveToMonitor(monitor);

    /// <inheritdoc />
    // Volatile: the window may be created on the projection thread while this is written from
    // another thread. The window is refreshed again right after it is created.
    public void SetFullscreenKey(int virtualKey)
    {
        Volatile.Write(ref _fullscreenKey, virtualKey);
        if (_window is { } window) window.FullscreenKey = virtualKey;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Waits at most 10 s so Dispose cannot hang on a stuck teardown. After a timeout the gate
        // is still disposed while the stop may still be running.
        try { StopAsync().Wait(TimeSpan.FromSeconds(10)); }
        catch (Exception ex) { Logger.Warning(ex, "Error while disposing the video projection"); }
        _gate.Dispose();
    }

    private void StartCore(VideoProjectionRequest request)
    {
        _gate.Wait();
        // Reconnecting counts as running: a second start would create a second window over live
        // resources. The refusal comes before the try, so its teardown never touches them.
        if (State is VideoProjectionState.Starting or VideoProjectionState.Running or VideoProjectionState.Reconnecting)
        {
            _gate.Release();
            throw new InvalidOperationException("The projection is already running.");
        }

        try
        {
            SetState(VideoProjectionState.Starting);
            ResetCounters();
            _request = request;
            _budget.Reset();

            // Window first: the SwapChain needs its HWND
            _window = ProjectionWindow.Create("ThunderScreen — " + request.Device.Name.Trim(), DefaultClientWidth, DefaultClientHeight, request.Monitor);
            // Read after Create so a key set by another thread while the window was being built is
            // not lost.
            _window.FullscreenKey = Volatile.Read(ref _fullscreenKey);
            _window.KeyPressed += OnWindowKeyPressed;
            _window.MouseActivity += OnWindowMouseActivity;
            _window.ContextMenuRequested += OnWindowContextMenu;
            _window.ContextMenuCommand += OnWindowContextMenuCommand;
            _window.CloseRequested += OnWindowCloseRequested;
            _window.MonitorChanged += OnWindowMonitorChanged;
            Live.Scaling = request.Scaling;
            Live.PresentMode = request.PresentMode;
            Live.Matrix = request.Matrix;
            Live.Range = request.Range;

            var fellBack = BuildPipeline(createGpu: true);

            _statsTimer = new Timer(_ => PublishStats(), null, StatsPublishInterval, StatsPublishInterval);

            if (request.StartFullscreen)
                _window.SetFullscreen(true);

            SetState(VideoProjectionState.Running, formatFellBack: fellBack);
            Logger.Information("Projection running: {Device}, {Format}, {Adapter}", request.Device.Name, _activeFormat, _adapter);
        }
        catch (Exception ex)
        {
            // Device exceptions pass through unchanged; anything else is mapped from its HRESULT
            // as an open failure for this device.
            var mapped = (ex as DeviceException) ?? HResultMapper.ToException(ex, DeviceKind.VideoCapture, DeviceOperation.Open, request.Device.Name);
            Logger.Error(ex, "Could not start the projection ({HResult})", HResultFormatter.Format(ex.HResult));
            Teardown();
            SetState(VideoProjectionState.Error, error: mapped);
            throw mapped;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Creates every pipeline component for the current <see cref="_request"/> and starts it.
    /// With <paramref name="createGpu"/>=false the existing GPU device is kept and only
    /// its adapter is checked against the current monitor: when they differ the renderer's DXGI
    /// calls would fail randomly, so the GPU is recreated even for a capture-only restart.
    /// Throws on failure; the caller tears down.
    /// </summary>
    private bool BuildPipeline(bool createGpu)
    {
        var request = _request ?? throw new InvalidOperationException("No request.");
        var window = _window ?? throw new InvalidOperationException("No window.");

        try
        {
            var formats = _enumerator.GetNativeFormats(request.Device);
            foreach (var issue in formats.Issues) Logger.Warning("Format enumeration issue for {Device}: {Issue}", request.Device.Name, issue);
            var selection = FormatSelector.Select(formats.Items, request.Format);
            // The exception carries the Media Foundation HRESULT for an unsupported media type.
            var format = selection.Format ?? throw new FormatNotSupportedException(DeviceKind.VideoCapture, HResults.MF_E_INVALIDMEDIATYPE, "The device has no format ThunderScreen can display.", request.Device.Name);
            if (selection.FellBackToAutomatic)
                Logger.Warning("Requested format is gone; using automatic selection {Format}", format);

            if (!createGpu && _gpu is not null)
            {
                var luid = GpuDevice.FindAdapterLuid(window.GetMonitor());
                // A LUID of 0 means the adapter is unknown on either side; only a known, differing
                // adapter forces a new GPU device, otherwise the existing one is kept.
                createGpu = luid != 0 && _gpu.AdapterLuid != 0 && luid != _gpu.AdapterLuid;
            }

            if (createGpu || _gpu is null)
            {
                Step("gpu dispose", () => _gpu?.Dispose());
                _gpu = GpuDevice.CreateForMonitor(window.GetMonitor());
                _adapter = _gpu.AdapterName;
            }

            // The mailbox keeps only the newest frame; a frame it replaces or recycles has its
            // sample released by ClearFrame.
            _mailbox = new LatestWinsMailbox<CapturedFrame>(() => new CapturedFrame(), ClearFrame);
            _lastDropped = 0;
            _capture = MfCaptureBackend.Open(request.Device, format, _gpu.DeviceManager, _mailbox, _counters);

            _renderer = new D3DRenderer(_gpu, window, _mailbox, _capture.Output, Live, _counters, _latency);
            var colorSpace = _renderer.ColorSpace;

            window.Resized += _renderer.RequestResize;
            // Each lambda below captures this generation value. The lambdas keep firing after a
            // rebuild, and the captured value is what marks them stale.
            var generation = ++_generation;
            _capture.Failed += error => OnPipelineEvent(generation, PipelineFailure.DeviceLost, error);
            _capture.FormatChanged += _ => OnPipelineEvent(generation, PipelineFailure.FormatChanged, null);
            _renderer.Failed += error => OnPipelineEvent(generation, PipelineFailure.DeviceLost, error);

            _activeFormat = format.IsCompressed ? $"{format} → NV12 (decoded)" : format.ToString();
            _colorSpace = colorSpace.Describe();
            Logger.Information("Color space {ColorSpace} ({Reason})", _colorSpace, colorSpace.Reason);

            // If capture started first, its first frames would land in a mailbox nobody reads and
            // be counted as dropped.
            _renderer.Start(); // renderer first: it must be consuming before frames arrive
            _capture.Start();
            return selection.FellBackToAutomatic;
        }
        catch
        {
            // Only the half-built pipeline is released here. The GPU and window stay, so the
            // caller decides whether to tear down fully, retry or reconnect.
            TeardownPipeline(disposeGpu: false, presentBlack: false);
            throw;
        }
    }

    private void StopCore(VideoProjectionState finalState, Exception? error = null)
    {
        _gate.Wait();
        try
        {
            // A second stop is a no-op unless it carries an error, which must still reach
            // StatusChanged.
            if (State == VideoProjectionState.Idle && error is null) return;

            SetState(VideoProjectionState.Stopping);
            // One last sample is published before teardown, while the counters and mailbox still
            // exist.
            PublishStats();
            Teardown();
            SetState(finalState, error);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Teardown()
    {
        StopReconnectTimer();
        Step("stats timer", () => _statsTimer?.Dispose());
        _statsTimer = null;
        TeardownPipeline(disposeGpu: true, presentBlack: false);
        if (_window is not null)
        {
            _window.CloseRequested -= OnWindowCloseRequested;
            _window.KeyPressed -= OnWindowKeyPressed;
            _window.MouseActivity -= OnWindowMouseActivity;
            _window.ContextMenuRequested -= OnWindowContextMenu;
            _window.ContextMenuCommand -= OnWindowContextMenuCommand;
            _window.MonitorChanged -= OnWindowMonitorChanged;
        }
        Step("window dispose", () => _window?.Dispose());
        _window = null;
        _request = null;
        Logger.Information("Projection resources released");
    }

    /// <summary>
    /// Stops capture and rendering and releases their buffers and device.
    /// Order matters: callbacks are invalidated first, then the capture threads stop <i>before</i>
    /// the renderer releases the textures they may still be writing.
    /// </summary>
    private void TeardownPipeline(bool disposeGpu, bool presentBlack)
    {
        // Bumping the generation first makes every callback still queued from the old capture or
        // renderer fail the generation check in HandlePipelineEvent, so a late failure cannot
        // start a second recovery.
        Interlocked.Increment(ref _generation);
        // Capture must stop before the renderer is stopped and disposed, because its threads may
        // still write into textures the renderer releases.
        Step("capture stop", () => _capture?.Stop());
        Step("renderer stop", () => _renderer?.Stop());
        // Draining releases the COM samples still held in the mailbox slots through ClearFrame,
        // before the capture backend that produced them is disposed.
        Step("mailbox drain", () => _mailbox?.Drain());   // samples may reference textures

        if (_window is not null && _renderer is not null)
            _window.Resized -= _renderer.RequestResize;

        if (presentBlack) Step("black frame", () => _renderer?.PresentBlack());
        Step("renderer dispose", () => _renderer?.Dispose());
        _renderer = null;
        Step("capture dispose", () => _capture?.Dispose());
        _capture = null;
        Step("mailbox dispose", () => _mailbox?.Dispose());
        _mailbox = null;
        if (disposeGpu) Step("gpu dispose", () => _gpu?.Dispose());
        if (disposeGpu) _gpu = null;
    }

    /// <summary>
    /// Each teardown step is isolated so one failing release does not leak the resources after it.
    /// </summary>
    private void Step(string name, Action action)
    {
        try { action(); }
        catch (Exception ex) { Logger.Error(ex, "Teardown step '{Step}' failed ({HResult})", name, HResultFormatter.Format(ex.HResult)); }
    }

    private void OnWindowCloseRequested()
    {
        Logger.Information("Projection window closed by the user");
        // The result is not awaited because this handler runs on the window's thread. StopCore
        // disposes that window, so blocking here on the stop could deadlock.
        _ = StopAsync();
    }

    private void OnWindowKeyPressed(int vk, KeyModifiers modifiers) => KeyPressed?.Invoke(vk, modifiers);

    private void OnWindowMouseActivity() => MouseActivity?.Invoke();

    private void OnWindowContextMenu(int x, int y) => ContextMenuRequested?.Invoke(x, y);

    private void OnWindowContextMenuCommand(int id) => ContextMenuCommand?.Invoke(id);

    // ---- pipeline failure & recovery --------------------------------------

    /// <summary>
    /// Called from the pipeline's threads. Marshals to an MTA thread, which decides on the recovery
    /// and builds complete new objects, never a resurrection.
    /// </summary>
    private void OnPipelineEvent(int generation, PipelineFailure failure, Exception? error)
        => MtaThread.Run(() => HandlePipelineEvent(generation, failure, error), "VideoProjection.Recover");

    /// <summary>
    /// The window moved to another monitor: if that monitor belongs to another adapter
    /// than the GPU device, the renderer swap chain cannot be recreated on it — the DXGI factory
    /// that owns it is bound to the old adapter. Rebuild with a fresh device instead.
    /// </summary>
    private void OnWindowMonitorChanged(nint monitor)
    {
        // The generation is read on the event thread, so a rebuild that happens before the MTA
        // thread runs makes this event stale.
        int generation = Volatile.Read(ref _generation);
        MtaThread.Run(() =>
        {
            var luid = GpuDevice.FindAdapterLuid(monitor);
            // Same rule as BuildPipeline: a LUID of 0 is treated as unknown and never triggers a
            // rebuild.
            if (luid != 0 && _gpu is { } gpu && gpu.AdapterLuid != 0 && luid != gpu.AdapterLuid)
            {
                Logger.Information("The projection moved to a monitor on another adapter; recreating the renderer");
                HandlePipelineEvent(generation, PipelineFailure.AdapterChanged, error: null);
            }
        }, "VideoProjection.Monitor");
    }

    private void HandlePipelineEvent(int generation, PipelineFailure failure, Exception? error)
    {
        _gate.Wait();
        try
        {
            // A pipeline event only acts while Running. In Reconnecting the poll timer owns the
            // pipeline, and after Stop there is nothing to recover.
            if (generation != Volatile.Read(ref _generation) || State != VideoProjectionState.Running)
                return; // stale event from a superseded pipeline, or we are not running

            // The GPU's own reason refines a renderer-reported failure ("the device was removed").
            int hr = error?.HResult ?? 0;
            // A negative removed reason is a failure HRESULT from the device; it replaces the
            // callback's HRESULT so the policy can tell a lost GPU from a lost capture device.
            int removed = _gpu?.DeviceRemovedReason ?? 0;
            if (failure == PipelineFailure.DeviceLost && removed < 0)
            {
                Logger.Error("GPU device removed: {Reason}", HResultFormatter.Format(removed));
                hr = removed;
            }

            // The budget allows at most 3 restarts in any 60 s window; once it is spent the policy
            // can return Fail instead of another rebuild.
            var action = RecoveryPolicy.Decide(failure, hr, _budget, TimeSpan.FromMilliseconds(Environment.TickCount64));
            Logger.Warning("Pipeline event {Failure} ({HResult}) → {Action}", failure, HResultFormatter.Format(hr), action);

            switch (action)
            {
                case RecoveryAction.WaitForDevice:
                    EnterReconnecting(error);
                    return;

                case RecoveryAction.RestartPipeline:
                case RecoveryAction.RecreateGpu:
                {
                    bool recreateGpu = action == RecoveryAction.RecreateGpu;
                    // A black frame is shown only when the GPU survives; after a GPU recreate the
                    // old device can no longer present.
                    TeardownPipeline(disposeGpu: recreateGpu, presentBlack: !recreateGpu);
                    try
                    {
                        var fellBack = BuildPipeline(createGpu: recreateGpu);
                        SetState(VideoProjectionState.Running, formatFellBack: fellBack);
                        Logger.Information("Pipeline rebuilt: {Format} on {Adapter}", _activeFormat, _adapter);
                    }
                    catch (Exception ex)
                    {
                        OnRebuildFailed(ex);
                    }
                    return;
                }

                default: // Fail
                    FailCore(error ?? new DeviceException(DeviceKind.VideoCapture, hr, "The video pipeline could not recover.", null));
                    return;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnRebuildFailed(Exception ex)
    {
        var mapped = HResultMapper.ToException(ex, DeviceKind.VideoCapture, DeviceOperation.Open, _request?.Device.Name);
        Logger.Error(ex, "Could not rebuild the pipeline ({HResult})", HResultFormatter.Format(ex.HResult));
        if (mapped is DeviceLostException)
        {
            // The device went away between detection and rebuild: keep the projection alive.
            EnterReconnecting(mapped);
            return;
        }
        FailCore(mapped);
    }

    /// <summary>Stops everything and leaves the pipeline in an unrecoverable state.</summary>
    private void FailCore(Exception error)
    {
        SetState(VideoProjectionState.Stopping);
        Teardown();
        SetState(VideoProjectionState.Error, error: error);
    }

    /// <summary>
    /// Device unplugged while we run: keep the window with an informative last frame, and poll for
    /// the device coming back (the projection remains open).
    /// </summary>
    private void EnterReconnecting(Exception? error)
    {
        // The GPU device is kept so the window can show the black last frame and a reopen does not
        // need a new adapter device.
        TeardownPipeline(disposeGpu: false, presentBlack: true);
        _reopenFailures = 0;
        _lastReconnectLog = Environment.TickCount64;
        SetState(VideoProjectionState.Reconnecting, error);
        Logger.Warning("Video device lost; waiting for {Device} to come back", _request?.Device.Name);

        // Any earlier timer is disposed first so two polls never run at once after repeated device
        // losses.
        StopReconnectTimer();
        _reconnectTimer = new Timer(_ => TryReconnect(), null, ReconnectPollInterval, ReconnectPollInterval);
    }

    private void StopReconnectTimer()
    {
        Step("reconnect timer", () => _reconnectTimer?.Dispose());
        _reconnectTimer = null;
    }

    private void TryReconnect()
    {
        // A non-blocking wait skips this tick when a start, stop or recovery holds the gate, so
        // timer callbacks never pile up behind it.
        if (!_gate.Wait(0)) return; // a recovery is in flight
        try
        {
            if (State != VideoProjectionState.Reconnecting || _request is not { } request) return;

            var devices = _enumerator.EnumerateDevices().Items;
            var found = DeviceMatcher.FindVideo(devices, request.Device.Id, request.Device.Name, request.Device.ContainerId);
            if (found is null)
            {
                long now = Environment.TickCount64;
                if (now - _lastReconnectLog >= ReconnectLogInterval.TotalMilliseconds)
                {
                    _lastReconnectLog = now;
                    Logger.Information("Still waiting for {Device} ({Count} video device(s) present)", request.Device.Name, devices.Count);
                }
                return;
            }

            // Keep the original selection (id + container) so the next match stays deterministic.
            var resolved = found with { ContainerId = found.ContainerId ?? request.Device.ContainerId };
            _request = request with { Device = resolved };

            try
            {
                // The GPU device was kept in EnterReconnecting, so normally only capture and the
                // renderer are rebuilt; BuildPipeline still replaces the GPU if the monitor now
                // belongs to another adapter.
                var fellBack = BuildPipeline(createGpu: _gpu is null);
                // The timer is stopped only after a successful build, so a failed attempt is
                // retried on the next one-second tick.
                StopReconnectTimer();
                SetState(VideoProjectionState.Running, formatFellBack: fellBack);
                Logger.Information("Device is back: {Device} reopened ({Format})", resolved.Name, _activeFormat);
            }
            catch (Exception ex)
            {
                var mapped = HResultMapper.ToException(ex, DeviceKind.VideoCapture, DeviceOperation.Open, resolved.Name);
                // A device-lost error means it vanished again and costs nothing; other errors
                // count, and the fifth one ends reconnecting in Error.
                if (mapped is DeviceLostException || ++_reopenFailures < MaxReopenFailures)
                {
                    Logger.Warning("Reopening {Device} failed ({HResult}); retrying", resolved.Name, HResultFormatter.Format(ex.HResult));
                    return;
                }
                Logger.Error(ex, "Reopening {Device} failed {Count} times; giving up", resolved.Name, _reopenFailures);
                StopReconnectTimer();
                FailCore(mapped);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Reconnect attempt failed ({HResult})", HResultFormatter.Format(ex.HResult));
        }
        finally
        {
            _gate.Release();
        }
    }

    private void SetState(VideoProjectionState state, Exception? error = null, bool formatFellBack = false)
    {
        Volatile.Write(ref _state, (int)state);
        // A throwing subscriber must not abort a state transition that holds the gate.
        try { StatusChanged?.Invoke(this, new VideoProjectionStatusEventArgs(state, error, formatFellBack)); }
        catch (Exception ex) { Logger.Error(ex, "StatusChanged handler failed"); }
    }

    private void ClearFrame(CapturedFrame frame)
    {
        var sample = frame.Sample;
        // The slot is cleared before the release so the sample can never be released twice.
        frame.Sample = 0;
        if (sample != 0) NativeCom.Release(sample);
    }

    // ---- stats ------------------------------------------------------------

    /// <summary>
    /// Zeroes the counters, window and latency samples before a new projection starts; the time
    /// since the last frame counts from the start, so a source that never sends one reads as no signal.
    /// </summary>
    private void ResetCounters()
    {
        _statsWindowStart = Stopwatch.GetTimestamp();
        _counters.LastFrameTicks = _statsWindowStart;
        _lastReceived = _counters.FramesReceived.Value;
        _lastPresented = _counters.FramesPresented.Value;
        _counters.TakeLatencyMax();
        _counters.LatencyTicksSum.Take();
        _counters.LatencySamples.Take();
        _counters.GpuUploads.Take();
        _counters.CpuUploads.Take();
        _latency.Clear();
        _lastDropped = 0;
        _activeFormat = _colorSpace = _adapter = "—";
        Volatile.Write(ref _lastStats, new VideoPipelineStats());
    }

    /// <summary>Computes one statistics sample per second and publishes it.</summary>
    private void PublishStats()
    {
        try
        {
            long now = Stopwatch.GetTimestamp();
            // The divisor is clamped to 1 ms so a publish right after a reset cannot divide by
            // zero; e.g. 60 new frames over 0.5 s give 120 fps.
            double seconds = Math.Max(0.001, Stopwatch.GetElapsedTime(_statsWindowStart, now).TotalSeconds);

            long received = _counters.FramesReceived.Value;
            long presented = _counters.FramesPresented.Value;
            // Take resets these counters, so average and max cover only this interval, while the
            // frame totals are cumulative and differenced.
            long latencySamples = _counters.LatencySamples.Take();
            long latencyTicksSum = _counters.LatencyTicksSum.Take();
            long latencyMax = _counters.TakeLatencyMax();
            long lastFrameTicks = _counters.LastFrameTicks;
            long dropped = _mailbox?.DroppedCount ?? 0;

            var stats = new VideoPipelineStats
            {
                InputFps = (received - _lastReceived) / seconds,
                PresentedFps = (presented - _lastPresented) / seconds,
                FramesReceived = received,
                FramesPresented = presented,
                FramesDropped = dropped,
                DroppedPerSecond = (dropped - _lastDropped) / seconds,
                LatencyP95Ms = _latency.Percentile(95.0) * 1000.0 / Stopwatch.Frequency,
                VSync = Live.PresentMode == PresentMode.VSync,
                Fullscreen = _window?.IsFullscreen ?? false
            };
            stats = stats with
            {
                TearingActive = !stats.VSync && stats.Fullscreen && (_gpu?.TearingSupported ?? false),
                FramesSkipped = _counters.FramesSkipped.Value,
                // The sum is in Stopwatch ticks; with a 10 MHz frequency, 500,000 ticks over 10
                // samples is 5 ms.
                LatencyAverageMs = latencySamples == 0 ? 0 : latencyTicksSum * 1000.0 / Stopwatch.Frequency / latencySamples,
                LatencyMaxMs = latencyMax * 1000.0 / Stopwatch.Frequency,
                UploadPath = _renderer?.UploadPathDescription ?? "—",
                ActiveFormat = _activeFormat,
                ColorSpace = _renderer?.ColorSpace.Describe() ?? _colorSpace,
                Adapter = _adapter,
                // -1 marks that no projection has started yet.
                MillisecondsSinceLastFrame = lastFrameTicks == 0 ? -1 : Stopwatch.GetElapsedTime(lastFrameTicks, now).TotalMilliseconds,
            };

            _statsWindowStart = now;
            _lastReceived = received;
            _lastPresented = presented;
            _lastDropped = dropped;
            Volatile.Write(ref _lastStats, stats);

            // The counter only advances while Running, so every fifth publication while running is
            // logged.
            if (State == VideoProjectionState.Running && ++_statsPublications % StatsLogEvery == 0)
            {
                Logger.Information("Video stats: {Stats}", stats);
                if (stats.MillisecondsSinceLastFrame > 1000.0 || (lastFrameTicks == 0 && received == 0))
                    Logger.Warning("No frames for {Ms:0} ms (no signal?)", stats.MillisecondsSinceLastFrame);
                long mediaTypeChanges = _counters.MediaTypeChanges.Take();
                if (mediaTypeChanges > 0)
                    Logger.Information("The source flagged {Count} media type change(s) in the last interval", mediaTypeChanges);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not publish video stats");
        }
    }
}
