/*
 * Keeps one shared snapshot of video devices, audio inputs, audio outputs, monitors and
 * enumeration issues, rebuilt by Refresh. Each enumerator runs in isolation, so one that throws
 * leaves an empty list and an issue while the others still fill theirs. When StartWatching has
 * been called, change sources feed kind flags into a debouncer, whose callback refreshes and then
 * raises Changed with the merged kinds. Readers never lock; they read whichever snapshot was last
 * published, so two property reads may see different refreshes.
 */
namespace ThunderScreen.Core.Devices;

using Serilog;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Threading;
using ThunderScreen.Logic.Video;

/// <summary>Aggregates the enumerators behind one refresh and one snapshot.</summary>
public sealed class DeviceCatalog : IDeviceCatalog
{
    // Bursts of hotplug events coalesce into one refresh.
    private static readonly TimeSpan HotplugDebounce = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Shared by all instances; its error lines carry formatted HResults so failures from
    /// enumeration, pairing and hotplug refreshes can be told apart.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<DeviceCatalog>();

    private readonly IVideoDeviceEnumerator _video;
    private readonly IAudioDeviceEnumerator _audio;
    private readonly IMonitorEnumerator _monitors;
    private readonly IVideoContainerIdResolver _containerIds;
    private readonly IReadOnlyList<IDeviceChangeSource> _sources;
    private readonly Debouncer _debouncer;
    /// <summary>
    /// Bit set of DeviceChangeKind values not yet handled, touched only through Interlocked so
    /// source threads and the debouncer callback can race safely.
    /// </summary>
    private int _pendingKinds;
    /// <summary>
    /// Guards StartWatching against subscribing the same handlers twice; Dispose does not reset it.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Serialises Refresh so a hotplug refresh and a manual one never build snapshots concurrently;
    /// readers do not take it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Replaced whole, never mutated, and accessed through Volatile so a reader sees either the old
    /// or the new snapshot in full.
    /// </summary>
    private Snapshot _snapshot = Snapshot.Empty;

    public DeviceCatalog(
        IVideoDeviceEnumerator video,
        IAudioDeviceEnumerator audio,
        IMonitorEnumerator monitors,
        IVideoContainerIdResolver containerIds,
        IEnumerable<IDeviceChangeSource>? changeSources = null)
    {
        _video = video ?? throw new ArgumentNullException(nameof(video));
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
        _monitors = monitors ?? throw new ArgumentNullException(nameof(monitors));
        _containerIds = containerIds ?? throw new ArgumentNullException(nameof(containerIds));
        // Copied to a list so later changes to the caller's sequence cannot affect which sources
        // are started or disposed.
        _sources = changeSources?.ToList() ?? new List<IDeviceChangeSource>();

        _debouncer = new Debouncer(HotplugDebounce, OnDebounced);
        // Receives exceptions the debouncer reports, which includes a Refresh or Changed handler
        // throwing inside OnDebounced, so a failed hotplug refresh is only logged.
        _debouncer.Error += ex => Logger.Error(ex, "Hotplug refresh failed ({HResult})",
            HResultFormatter.Format(ex.HResult));
    }

    public event EventHandler<DeviceCatalogChangedEventArgs>? Changed;

    public void StartWatching()
    {
        if (_watching)
        {
            return;
        }

        _watching = true;
        foreach (IDeviceChangeSource source in _sources)
        {
            source.Changed += OnSourceChanged;
            source.Start();
        }
    }

    /// <summary>
    /// Detaches the handler before disposing each source so late events cannot reach the debouncer;
    /// a throwing source is logged and the rest are still disposed.
    /// </summary>
    public void Dispose()
    {
        foreach (IDeviceChangeSource source in _sources)
        {
            source.Changed -= OnSourceChanged;
            try { source.Dispose(); }
            catch (Exception ex) { Logger.Debug(ex, "Disposing a change source failed"); }
        }

        _debouncer.Dispose();
    }

    public IReadOnlyList<VideoDeviceInfo> VideoDevices => Volatile.Read(ref _snapshot).Video;
    public IReadOnlyList<AudioDeviceInfo> AudioInputs => Volatile.Read(ref _snapshot).Inputs;
    public IReadOnlyList<AudioDeviceInfo> AudioOutputs => Volatile.Read(ref _snapshot).Outputs;
    public IReadOnlyList<MonitorInfo> Monitors => Volatile.Read(ref _snapshot).Monitors;
    public IReadOnlyList<EnumerationIssue> LastIssues => Volatile.Read(ref _snapshot).Issues;

    /// <summary>
    /// Builds every list into locals and publishes them with one write, so readers never see a
    /// half-built catalog. Issues from all enumerators accumulate in one list, in enumeration
    /// order.
    /// </summary>
    public void Refresh()
    {
        lock (_gate)
        {
            List<EnumerationIssue> issues = new();
            List<VideoDeviceInfo> video = Collect("video devices", _video.EnumerateDevices, issues);
            // Enriches each video device with its ContainerId after enumeration; a failed lookup
            // keeps the device and adds an issue instead of dropping it.
            video = video.Select(v => WithContainerId(v, issues)).ToList();
            List<AudioDeviceInfo> inputs = Collect("audio inputs",
                () => _audio.EnumerateDevices(AudioFlow.Capture, false), issues);
            List<AudioDeviceInfo> outputs = Collect("audio outputs",
                () => _audio.EnumerateDevices(AudioFlow.Render, false), issues);
            List<MonitorInfo> monitors = Collect("monitors", _monitors.EnumerateMonitors, issues);

            Volatile.Write(ref _snapshot, new Snapshot(video, inputs, outputs, monitors, issues));
            Logger.Information(
                "Device catalog refreshed: {Video} video, {Inputs} audio inputs, {Outputs} audio outputs, {Monitors} monitors, {Issues} issue(s)",
                video.Count, inputs.Count, outputs.Count, monitors.Count, issues.Count);
        }
    }

    /// <summary>
    /// Pairs against the currently published audio inputs without refreshing; any pairing exception
    /// is logged and turned into null.
    /// </summary>
    public DevicePairing? FindPairedAudioInput(VideoDeviceInfo video)
    {
        ArgumentNullException.ThrowIfNull(video);
        try { return DevicePairer.FindPairedAudioInput(video, AudioInputs); }
        catch (Exception ex)
        {
            Logger.Error(ex, "Pairing failed for {Device} ({HResult})", video.Name, HResultFormatter.Format(ex.HResult));
            return null;
        }
    }

    /// <summary>
    /// Queries the video enumerator live rather than the snapshot; a throw becomes a failed result
    /// naming the device instead of propagating.
    /// </summary>
    public EnumerationResult<VideoFormat> GetFormats(VideoDeviceInfo video)
    {
        ArgumentNullException.ThrowIfNull(video);
        try { return _video.GetNativeFormats(video); }
        catch (Exception ex)
        {
            Logger.Error(ex, "Could not read formats of {Device} ({HResult})", video.Name, HResultFormatter.Format(ex.HResult));
            return EnumerationResult<VideoFormat>.Failed(EnumerationIssue.FromException("formats of '" + video.Name + "'", ex));
        }
    }

    /// <summary>
    /// Runs on the source's thread. ORing the kind and retriggering lets a burst, such as two Video
    /// events within the debounce window, end in one Refresh and one Changed with Kind Video.
    /// </summary>
    private void OnSourceChanged(DeviceChangeKind kind)
    {
        Interlocked.Or(ref _pendingKinds, (int)kind);
        _debouncer.Trigger();
    }

    private void OnDebounced()
    {
        // Takes and clears the pending bits in one atomic step, so kinds arriving during the
        // refresh are kept for the next callback. Zero means an earlier callback already consumed
        // them.
        int kinds = Interlocked.Exchange(ref _pendingKinds, 0);
        if (kinds == 0)
        {
            return;
        }

        Logger.Information("Hotplug: {Kind}", (DeviceChangeKind)kinds);
        Refresh();
        // Raised only after Refresh has published, so handlers reading the catalog see the new
        // lists.
        Changed?.Invoke(this, new DeviceCatalogChangedEventArgs((DeviceChangeKind)kinds));
    }

    /// <summary>
    /// Turns an enumerator throw into an empty list plus one issue; on success the result's own
    /// issues are kept alongside its items.
    /// </summary>
    private static List<T> Collect<T>(string what, Func<EnumerationResult<T>> enumerate, List<EnumerationIssue> issues)
    {
        try
        {
            EnumerationResult<T> result = enumerate();
            issues.AddRange(result.Issues);
            return result.Items.ToList();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Enumerating {What} failed ({HResult})", what, HResultFormatter.Format(ex.HResult));
            issues.Add(EnumerationIssue.FromException(what, ex));
            return new List<T>();
        }
    }

    private VideoDeviceInfo WithContainerId(VideoDeviceInfo device, List<EnumerationIssue> issues)
    {
        try
        {
            ContainerIdLookup lookup = _containerIds.Resolve(device.Id);
            return device with
            {
                ContainerId = lookup.ContainerId,
                ContainerIdSource = lookup.Found ? lookup.Method : "not found: " + string.Join(" | ", lookup.Details),
            };
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "ContainerId lookup failed for {Device} ({HResult})", device.Name, HResultFormatter.Format(ex.HResult));
            issues.Add(EnumerationIssue.FromException("ContainerId of '" + device.Name + "'", ex));
            return device;
        }
    }

    private sealed record Snapshot(
        IReadOnlyList<VideoDeviceInfo> Video,
        IReadOnlyList<AudioDeviceInfo> Inputs,
        IReadOnlyList<AudioDeviceInfo> Outputs,
        IReadOnlyList<MonitorInfo> Monitors,
        IReadOnlyList<EnumerationIssue> Issues)
    {
        public static Snapshot Empty { get; } = new(Array.Empty<VideoDeviceInfo>(), Array.Empty<AudioDeviceInfo>(), Array.Empty<AudioDeviceInfo>(), Array.Empty<MonitorInfo>(), Array.Empty<EnumerationIssue>());
    }
}

public sealed class DeviceCatalogChangedEventArgs : EventArgs
{
    public DeviceCatalogChangedEventArgs(DeviceChangeKind kind) => Kind = kind;

    public DeviceChangeKind Kind { get; }
}
