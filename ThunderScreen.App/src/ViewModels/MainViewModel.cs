/*
 * Connects the main panel to the device catalog, the video projection, the audio engine and the
 * settings store. Most user choices go through a generated property's change handler. The handler
 * pushes the value into the live engine parameters, replaces _settings with a with-expression
 * copy, and arms a 500 ms debounce timer that writes a snapshot on a worker thread. Events from
 * the projection, the audio engine and the catalog are re-posted to the dispatcher before they
 * touch any property. Three dispatcher timers poll the meters, the statistics and pending saves. A
 * device refresh runs in a fixed order (video list, audio lists and selection, monitors, then
 * formats), with suppression flags that stop the selection handlers from reacting while the
 * collections are rebuilt.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ThunderScreen.App.Composition;
using ThunderScreen.App.Diagnostics;
using ThunderScreen.Core.Audio;
using ThunderScreen.Core.Devices;
using ThunderScreen.Core.Video;
using ThunderScreen.Logic.Audio;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Input;
using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Settings;
using ThunderScreen.Logic.Stats;
using ThunderScreen.Logic.Threading;
using ThunderScreen.Logic.Video;
using KeyBinding = ThunderScreen.Logic.Settings.KeyBinding;

namespace ThunderScreen.App.ViewModels;

/// <summary>
/// Main panel. Pipeline statistics and audio levels are sampled on dispatcher timers,
/// so reading them never blocks the UI on either pipeline.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Gain in decibels as bound to the panel. Its change handler copies the value to the audio
    /// engine as a float and into the saved audio settings, and GainText is re-raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GainText))]
    private double gainDb;

    /// <summary>
    /// Stereo balance. The sign decides which side BalanceText names, and values within 0.005 of
    /// zero read as centred.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BalanceText))]
    private double balance;

    [ObservableProperty]
    private bool mono;

    // Meters are driven by their own timer; the display decays them smoothly in between.
    [ObservableProperty]
    private double levelLeft;

    /// <summary>
    /// Right-channel counterpart of LevelLeft; both bars fall at MeterDecayPerSecond between louder
    /// readings.
    /// </summary>
    [ObservableProperty]
    private double levelRight;

    /// <summary>
    /// Held peak markers. Hold decides on each tick whether a marker jumps up, stays or slides
    /// down, and the time of the last rise is kept in _peakLeftAt and _peakRightAt.
    /// </summary>
    [ObservableProperty]
    private double peakLeft;

    [ObservableProperty]
    private double peakRight;

    /// <summary>How long a peak marker holds before it falls back towards the live level.</summary>
    private const double PeakHoldSeconds = 1.5;
    /// <summary>
    /// Fall rate in meter units per second, shared by the RMS bars and by peaks whose hold has run
    /// out; at a 33 ms tick a bar drops by about 0.04 per tick.
    /// </summary>
    private const double MeterDecayPerSecond = 1.2;

    /// <summary>
    /// Assigned in InitializeAdvancedAudio, which the constructor calls as its last step; Dispose
    /// stops it.
    /// </summary>
    private DispatcherTimer _meterTimer;
    /// <summary>
    /// Time of the previous meter tick, used to turn the real elapsed time into a decay step.
    /// </summary>
    private DateTime _lastMeterTick = DateTime.UtcNow;
    /// <summary>
    /// When each peak marker last rose; Hold compares the age of these stamps with PeakHoldSeconds.
    /// </summary>
    private DateTime _peakLeftAt;
    private DateTime _peakRightAt;

    /// <summary>Applies the saved gain, balance and mono settings and starts the meters.</summary>
    private void InitializeAdvancedAudio(AppSettings settings)
    {
        // Assigning through the generated properties runs their change handlers only when a value
        // differs from the field's current value, and those handlers also rewrite _settings and
        // arm the save timer. The explicit Parameters writes below cover values equal to the
        // default, for which no handler runs.
        GainDb = settings.Audio.GainDb;
        Balance = settings.Audio.Balance;
        Mono = settings.Audio.Mono;
        _audio.Parameters.GainDb = (float)settings.Audio.GainDb;
        _audio.Parameters.Balance = (float)settings.Audio.Balance;
        _audio.Parameters.Mono = settings.Audio.Mono;

        // WPF's timer: it ticks on the dispatcher, so the properties stay off worker threads.
        _meterTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background,
            (_, _) => UpdateMeters(), _dispatcher);
        // At 33 ms the meters update about 30 times per second. Background priority places the
        // ticks behind input and rendering work on the dispatcher.
        _meterTimer.Start();
    }

    /// <summary>
    /// The audio handlers in this group share one pattern: push the value to the live engine
    /// parameters first, then replace _settings with a copy holding the new value and let
    /// ScheduleSave write it later.
    /// </summary>
    partial void OnGainDbChanged(double value)
    {
        _audio.Parameters.GainDb = (float)value;
        _settings = _settings with { Audio = _settings.Audio with { GainDb = value } };
        ScheduleSave();
    }

    partial void OnBalanceChanged(double value)
    {
        _audio.Parameters.Balance = (float)value;
        _settings = _settings with { Audio = _settings.Audio with { Balance = value } };
        ScheduleSave();
    }

    partial void OnMonoChanged(bool value)
    {
        _audio.Parameters.Mono = value;
        _settings = _settings with { Audio = _settings.Audio with { Mono = value } };
        ScheduleSave();
    }

    /// <summary>Pulls the latest levels and decays the displayed meters.</summary>
    private void UpdateMeters()
    {
        // The real elapsed time, rather than the nominal 33 ms, drives the decay, so a late tick
        // still lowers the bars by the right amount.
        DateTime now = DateTime.UtcNow;
        // The clamp bounds a single step. After a 3 s stall dt is 0.5, so a bar falls at most 0.6
        // instead of emptying at once; a negative difference, such as one after a clock change,
        // becomes 0.
        double dt = Math.Clamp((now - _lastMeterTick).TotalSeconds, 0, 0.5);
        _lastMeterTick = now;

        // When the engine is not running no reading is taken and the default AudioLevels is used,
        // so the displayed bars keep decaying from their last values.
        AudioLevels levels = _audio.State == AudioEngineState.Running
            ? _audio.ReadLevels()
            : default;

        // RMS decays towards zero; peaks hold briefly, then fall back to the live level.
        LevelLeft = Math.Max(AudioLevels.ToMeter(levels.RmsLeft), LevelLeft - MeterDecayPerSecond * dt);
        // Math.Max in both lines lets a louder reading raise a bar at once, while a quieter one
        // only lowers it by MeterDecayPerSecond * dt. For example, a bar at 0.9 over a live 0.2
        // with dt 0.033 becomes about 0.86.
        LevelRight = Math.Max(AudioLevels.ToMeter(levels.RmsRight), LevelRight - MeterDecayPerSecond * dt);

        (PeakLeft, _peakLeftAt) = Hold(AudioLevels.ToMeter(levels.PeakLeft), PeakLeft, _peakLeftAt, now, dt);
        (PeakRight, _peakRightAt) = Hold(AudioLevels.ToMeter(levels.PeakRight), PeakRight, _peakRightAt, now, dt);
    }

    /// <summary>Latches a peak for a moment before letting it slide back down.</summary>
    private static (double Value, DateTime Since) Hold(double current, double held, DateTime since,
        DateTime now, double dt)
    {
        // A reading at or above the held value re-arms the hold by stamping now, so a steady loud
        // signal keeps the marker pinned.
        if (current >= held)
        {
            return (current, now);
        }

        // Below the held value the marker stays put within PeakHoldSeconds, then drops by
        // MeterDecayPerSecond * dt per tick but never below the live reading. The stamp is not
        // refreshed while it falls, so the fall continues tick by tick. Example: a peak of 0.8 at
        // t=0 followed by a steady 0.3 shows 0.8 until t=1.5, then about 0.76, 0.72 and so on down
        // to 0.3.
        return (now - since).TotalSeconds < PeakHoldSeconds
            ? (held, since)
            : (Math.Max(current, held - MeterDecayPerSecond * dt), since);
    }

    // Native-menu ids. Monitors and scalings are offset so they never collide.
    private const int MenuFullscreen = 1;
    private const int MenuMute = 2;
    private const int MenuStats = 3;
    private const int MenuShowPanel = 4;
    private const int MenuStop = 5;
    /// <summary>
    /// Monitor item ids start at 100 and scaling item ids at 200, so OnProjectionContextMenuCommand
    /// can tell them apart by range. The fixed commands sit below 100, and submenu headers use 0.
    /// </summary>
    private const int MenuMonitorBase = 100;
    private const int MenuScalingBase = 200;

    /// <summary>
    /// Raised by the projection window; x and y are passed straight back to ShowContextMenu once
    /// the menu is built on the dispatcher.
    /// </summary>
    private void OnProjectionContextMenuRequested(int x, int y)
    {
        // The menu is rebuilt each time; monitors and scaling change between shows.
        _dispatcher.BeginInvoke(() =>
        {
            // Monitor i gets id 100 + i, its position in Monitors, which is the index the command
            // handler reads back. The check mark compares the option with SelectedMonitor by
            // equality.
            var monitors = Monitors.Select((m, i) => new ContextMenuItem(MenuMonitorBase + i, m.Label)
            {
                Checked = m == SelectedMonitor
            }).ToList();

            // Scaling ids use the enum's numeric value, so the command handler finds the option by
            // value rather than by list position.
            var scalings = ScalingOptions.Select(o => new ContextMenuItem(MenuScalingBase + (int)o.Value, o.Label)
            {
                Checked = o.Value == SelectedScaling.Value
            }).ToList();

            // Submenu headers get id 0, which no branch of the command handler acts on. The
            // Monitor submenu is disabled when no monitors are listed.
            IReadOnlyList<ContextMenuItem> items =
            [
                new(MenuFullscreen, UiText.Get("Menu.Fullscreen")) { Checked = _projection.IsFullscreen },
                new(0, UiText.Get("Menu.Monitor")) { Children = monitors, Enabled = monitors.Count > 0 },
                new(0, UiText.Get("Menu.Scaling")) { Children = scalings },
                ContextMenuItem.Separator,
                new(MenuMute, UiText.Get("Menu.Mute")) { Checked = Muted },
                new(MenuStats, UiText.Get("Menu.Stats")) { Checked = StatsVisible },
                ContextMenuItem.Separator,
                new(MenuShowPanel, UiText.Get("Menu.ShowPanel")),
                new(MenuStop, UiText.Get("Menu.Stop"))
            ];

            _projection.ShowContextMenu(items, x, y);
        });
    }

    /// <summary>
    /// Ids come back from the projection window and are handled on the dispatcher. Ranges are
    /// tested from the highest base down, because every scaling id is also at least
    /// MenuMonitorBase.
    /// </summary>
    private void OnProjectionContextMenuCommand(int id)
    {
        _dispatcher.BeginInvoke(() =>
        {
            if (id >= MenuScalingBase)
            {
                // Only ids 200 to 209 are taken as scaling choices. An id with no matching option
                // leaves SelectedScaling as it was, and any higher id is ignored.
                if (id < MenuScalingBase + 10)
                {
                    SelectedScaling = ScalingOptions.FirstOrDefault(o => (int)o.Value == id - MenuScalingBase)
                        ?? SelectedScaling;
                }

                return;
            }

            if (id >= MenuMonitorBase)
            {
                // Example: id 102 selects Monitors[2] when at least three monitors are listed;
                // otherwise nothing changes.
                int index = id - MenuMonitorBase;
                if (index < Monitors.Count)
                {
                    SelectedMonitor = Monitors[index];
                }

                return;
            }

            // Mute and ShowPanel go through ExecuteHotkey, so the menu and the keys share one
            // path, toast included. Stop is started without being awaited.
            switch (id)
            {
                case MenuFullscreen: _projection.ToggleFullscreen(); break;
                case MenuMute: ExecuteHotkey(HotkeyAction.ToggleMute, fromProjection: true); break;
                case MenuStats: StatsVisible = !StatsVisible; break;
                case MenuShowPanel: ExecuteHotkey(HotkeyAction.ShowPanel, fromProjection: true); break;
                case MenuStop: _ = StopProjectionAsync(); break;
            }
        });
    }

    /// <summary>
    /// Multi-line statistics for the projection overlay. UpdateStats fills it only while video is
    /// Running and empties it otherwise.
    /// </summary>
    [ObservableProperty] private string overlayStatsText = string.Empty;

    /// <summary>
    /// Formatted from the current GainDb and re-raised through NotifyPropertyChangedFor on gainDb.
    /// </summary>
    public string GainText => UiText.Format("Audio.GainValue", GainDb);

    public string BalanceText
    {
        get
        {
            // Values within ±0.005 of zero count as centred, which hides tiny slider offsets.
            if (Math.Abs(Balance) < 0.005)
            {
                return UiText.Get("Audio.BalanceCenter");
            }

            // The magnitude is shown as a percentage: -0.25 formats 25 with the left-hand text,
            // and 0.4 formats 40 with the right-hand text.
            return Balance < 0
                ? UiText.Format("Audio.BalanceLeft", -Balance * 100)
                : UiText.Format("Audio.BalanceRight", Balance * 100);
        }
    }

    private static readonly ILogger Logger = Serilog.Log.ForContext<MainViewModel>();

    /// <summary>
    /// Upper bound for the diagnostic collector in CopyDiagnosticsAsync; Timebox stops waiting
    /// after it.
    /// </summary>
    private static readonly TimeSpan DiagnosticsTimeout = TimeSpan.FromMinutes(2);

    // Status and statistics lines shown on the panel.
    [ObservableProperty] private string statusText = string.Empty;
    [ObservableProperty] private string statsText = string.Empty;
    [ObservableProperty] private string audioStatusText = string.Empty;
    [ObservableProperty] private string audioStatsText = string.Empty;

    // Fullscreen key capture.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FullscreenKeyText))]
    private bool isCapturingKey;

    /// <summary>
    /// Feedback shown next to the key name, such as the not-allowed notice from HandleKey. It is
    /// cleared when a key is accepted or when capture starts again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FullscreenKeyText))]
    private string keyMessage = string.Empty;

    /// <summary>Video capture devices currently known.</summary>
    public ObservableCollection<VideoDeviceInfo> Devices { get; } = [];

    /// <summary>Audio inputs, "none" first; the input paired with the video device is marked as suggested.</summary>
    public ObservableCollection<Option<AudioDeviceInfo>> AudioInputs { get; } = [];

    /// <summary>
    /// Audio outputs: a system-default entry with a null device first, followed by the catalog's
    /// outputs. Rebuilt by RebuildAudioLists.
    /// </summary>
    public ObservableCollection<Option<AudioDeviceInfo>> AudioOutputs { get; } = [];

    /// <summary>
    /// Two entries, automatic then manual. RebuildFormatChoices relies on this order when it picks
    /// FormatModes[0] or FormatModes[1].
    /// </summary>
    public ObservableCollection<Option<FormatMode>> FormatModes { get; } = [];
    /// <summary>
    /// Distinct renderable resolutions for the current device, largest area first.
    /// </summary>
    public ObservableCollection<Option<(int Width, int Height)>> Resolutions { get; } = [];

    /// <summary>
    /// Frame rates for the selected resolution, and subtypes for the selected resolution and rate,
    /// rebuilt in cascade by RebuildFrameRates and RebuildSubtypes.
    /// </summary>
    public ObservableCollection<Option<FrameRate>> FrameRates { get; } = [];
    public ObservableCollection<Option<VideoSubtype>> Subtypes { get; } = [];

    /// <summary>
    /// Fixed choice lists built once in the constructor. The saved settings must name one of their
    /// values, because the constructor looks each one up with First, which throws when nothing
    /// matches.
    /// </summary>
    public IReadOnlyList<Option<ColorMatrixSetting>> MatrixOptions { get; }
    public IReadOnlyList<Option<ColorRangeSetting>> RangeOptions { get; }
    public IReadOnlyList<Option<PresentMode>> PresentModeOptions { get; }
    public IReadOnlyList<Option<ScalingMode>> ScalingOptions { get; }

    /// <summary>
    /// Monitors from the catalog, ordered by number. Positions in this list also serve as
    /// context-menu ids.
    /// </summary>
    public ObservableCollection<Option<MonitorInfo>> Monitors { get; } = [];

    public IReadOnlyList<Option<AudioBufferProfile>> BufferProfileOptions { get; }

    /// <summary>
    /// A device change re-evaluates ToggleProjectionCommand, because CanToggle needs a device to
    /// start.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleProjectionCommand))]
    private VideoDeviceInfo? selectedDevice;

    [ObservableProperty] private Option<ColorMatrixSetting> selectedMatrix;
    [ObservableProperty] private Option<ColorRangeSetting> selectedRange;
    [ObservableProperty] private Option<PresentMode> selectedPresentMode;
    [ObservableProperty] private Option<ScalingMode> selectedScaling;
    [ObservableProperty] private Option<AudioBufferProfile> selectedBufferProfile;
    [ObservableProperty] private bool startFullscreen;
    /// <summary>
    /// A/V offset in milliseconds. ChangeAvOffset limits it to ±300, and it is stored per audio
    /// output.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvOffsetText))]
    private int avOffsetMs;
    [ObservableProperty] private bool statsVisible;

    /// <summary>
    /// Skipped while lists are rebuilt under _suppressSelectionEvents; RefreshDevicesAsync and
    /// ApplyHotplug load formats and audio lists themselves after such a rebuild.
    /// </summary>
    partial void OnSelectedDeviceChanged(VideoDeviceInfo? value)
    {
        if (_suppressSelectionEvents)
        {
            return;
        }

        // The format load runs unawaited. Its own counter discards the result if another device is
        // chosen before it finishes.
        _ = LoadFormatsAsync(value);
        if (value is not null)
        {
            // Choosing a device replaces the whole VideoSettings with a new one holding only the
            // id and name, so a manual format saved for the previous device is not copied over.
            _settings = _settings with { Video = new VideoSettings { DeviceId = value.Id, DeviceName = value.Name } };
            ScheduleSave();
        }

        // The audio lists are rebuilt because the suggested input depends on the device. Restoring
        // the selection afterwards re-pairs the input if it follows the video device.
        RebuildAudioLists();
        RestoreAudioSelection();
    }

    /// <summary>
    /// Colour, range, presentation and scaling choices reach a running projection through its Live
    /// settings and are saved together by SaveDisplaySettings.
    /// </summary>
    partial void OnSelectedMatrixChanged(Option<ColorMatrixSetting> value)
    {
        ApplyLiveVideoSettings();
        SaveDisplaySettings();
    }

    partial void OnSelectedRangeChanged(Option<ColorRangeSetting> value)
    {
        ApplyLiveVideoSettings();
        SaveDisplaySettings();
    }

    partial void OnSelectedPresentModeChanged(Option<PresentMode> value)
    {
        ApplyLiveVideoSettings();
        SaveDisplaySettings();
    }

    partial void OnSelectedScalingChanged(Option<ScalingMode> value)
    {
        ApplyLiveVideoSettings();
        SaveDisplaySettings();
    }

    partial void OnSelectedBufferProfileChanged(Option<AudioBufferProfile> value)
    {
        _audio.Parameters.BufferProfile = value.Value;
        _settings = _settings with { Audio = _settings.Audio with { BufferProfile = value.Value } };
        ScheduleSave();
    }

    /// <summary>
    /// StartFullscreen is not part of ApplyLiveVideoSettings; it is read when the next projection
    /// request is built.
    /// </summary>
    partial void OnStartFullscreenChanged(bool value) => SaveDisplaySettings();

    /// <summary>
    /// ApplyAvOffset splits the value between audio and video. The value is then stored under the
    /// selected output's id, falling back to the saved OutputId when there is no selection or the
    /// entry has no device.
    /// </summary>
    partial void OnAvOffsetMsChanged(int value)
    {
        ApplyAvOffset();
        _settings = _settings with
        {
            Audio = _settings.Audio.WithAvOffset(SelectedOutput?.Value?.Id ?? _settings.Audio.OutputId, value)
        };
        ScheduleSave();
    }

    /// <summary>
    /// Saved as the start-up default, and the constructor reads it back into statsVisible on the
    /// next launch.
    /// </summary>
    partial void OnStatsVisibleChanged(bool value)
    {
        _settings = _settings with { App = _settings.App with { ShowStatsOnStart = value } };
        ScheduleSave();
    }

    /// <summary>
    /// Panel buttons step by 10 ms; hotkeys can also step by 1 ms through ExecuteHotkey.
    /// </summary>
    [RelayCommand]
    private void IncreaseAvOffset() => ChangeAvOffset(10);

    [RelayCommand]
    private void DecreaseAvOffset() => ChangeAvOffset(-10);

    /// <summary>
    /// Setting 0 runs OnAvOffsetMsChanged when the value was not already 0; that handler applies
    /// and saves the zero for the current output.
    /// </summary>
    [RelayCommand]
    private void ResetAvOffset()
    {
        AvOffsetMs = 0;
        Toast(UiText.Format("Toast.AvOffset", AvOffsetMs));
    }

    /// <summary>Nudges the A/V offset within ±300 ms and shows the new value.</summary>
    private void ChangeAvOffset(int delta)
    {
        // Example: 295 plus 10 gives 300, and -300 minus 10 stays -300. The toast shows the
        // clamped value, and an unchanged value runs no handler.
        AvOffsetMs = Math.Clamp(AvOffsetMs + delta, -300, 300);
        Toast(UiText.Format("Toast.AvOffset", AvOffsetMs));
    }

    private void ApplyAvOffset()
    {
        // The signed offset goes to the audio engine unchanged, while the video path only gets a
        // delay for negative offsets: -40 delays video by 40 ms, and +40 leaves the video delay at
        // 0.
        _audio.Parameters.AvOffsetMs = AvOffsetMs;
        _projection.Live.VideoDelayMs = Math.Max(0, -AvOffsetMs);
    }

    /// <summary>
    /// A null Value inside an entry means no input, or the system default output.
    /// </summary>
    [ObservableProperty] private Option<AudioDeviceInfo>? selectedInput;
    [ObservableProperty] private Option<AudioDeviceInfo>? selectedOutput;
    [ObservableProperty] private double volume;
    [ObservableProperty] private bool muted;

    partial void OnSelectedInputChanged(Option<AudioDeviceInfo>? value)
    {
        // Rebuild-time changes and null selections are skipped, so only a real choice saves and
        // restarts audio.
        if (_suppressSelectionEvents || value is null)
        {
            return;
        }

        AudioDeviceInfo? paired = SelectedDevice is not null
            ? _catalog.FindPairedAudioInput(SelectedDevice)?.AudioInput : null;
        // The input follows the video only if the user picked exactly the device paired with the
        // current video device. Picking anything else, including none, stops the automatic
        // re-pairing in RestoreAudioSelection.
        _inputFollowsVideo = value.Value is not null && paired is not null && value.Value.Id == paired.Id;
        _settings = _settings with
        {
            Audio = _settings.Audio with
            {
                InputId = value.Value?.Id,
                InputName = value.Value?.Name,
                InputFollowsVideo = _inputFollowsVideo
            }
        };
        ScheduleSave();
        // The new input takes effect at once only while audio is wanted for a projection;
        // otherwise it is used at the next start.
        RestartAudioIfProjecting();
    }

    partial void OnSelectedOutputChanged(Option<AudioDeviceInfo>? value)
    {
        if (_suppressSelectionEvents || value is null)
        {
            return;
        }

        _settings = _settings with
        {
            Audio = _settings.Audio with { OutputId = value.Value?.Id, OutputName = value.Value?.Name }
        };

        // Each output keeps its own offset; load it without writing it back.
        int offset = _settings.Audio.AvOffsetFor(value.Value?.Id);
        // Example: switching from an output saved with 40 ms to one saved with -20 ms sets the
        // offset to -20 and applies it at once.
        if (offset != AvOffsetMs)
        {
            // Writing the backing field skips OnAvOffsetMsChanged, so the change notifications for
            // both properties are raised by hand and ApplyAvOffset is called directly.
            avOffsetMs = offset;
            OnPropertyChanged(nameof(AvOffsetMs));
            OnPropertyChanged(nameof(AvOffsetText));
            ApplyAvOffset();
        }

        ScheduleSave();
        RestartAudioIfProjecting();
    }

    partial void OnVolumeChanged(double value)
    {
        // The panel shows volume as 0–100, while the engine and the settings use 0–1. For example,
        // 75 becomes 0.75, and out-of-range values are clamped, so 120 becomes 1. The constructor
        // converts back with rounding.
        double level = Math.Clamp(value / 100, 0, 1);
        _audio.Parameters.Volume = (float)level;
        _settings = _settings with { Audio = _settings.Audio with { Volume = level } };
        ScheduleSave();
    }

    partial void OnMutedChanged(bool value)
    {
        _audio.Parameters.Muted = value;
        _settings = _settings with { Audio = _settings.Audio with { Muted = value } };
        ScheduleSave();
    }

    /// <summary>
    /// Projection state from the latest StatusChanged event. The button text, IsActive and the
    /// toggle command are refreshed with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectButtonText), nameof(IsActive))]
    [NotifyCanExecuteChangedFor(nameof(ToggleProjectionCommand))]
    private VideoProjectionState state;

    /// <summary>
    /// True while devices or formats are being enumerated; it blocks both the toggle and refresh
    /// commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleProjectionCommand), nameof(RefreshDevicesCommand))]
    private bool isBusy;

    /// <summary>
    /// Message shown over the projection, such as the reconnecting or no-signal text. It is cleared
    /// when the projection is running normally or idle.
    /// </summary>
    [ObservableProperty] private string projectionMessage = string.Empty;

    private readonly IDeviceCatalog _catalog;
    private readonly IVideoProjection _projection;
    private readonly IAudioEngine _audio;
    private readonly ISettingsStore _store;
    /// <summary>
    /// Captured in the constructor. Every event from the projection, the audio engine and the
    /// catalog is re-posted here before it touches a property, and all three timers tick on it.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _statsTimer;
    /// <summary>
    /// Debounce timer for settings writes. It stays idle until ScheduleSave starts it and stops
    /// itself on each tick.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;

    /// <summary>
    /// Current settings. This code only ever replaces the reference through with-expressions, so a
    /// reference taken by SaveNow does not see later changes.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Every format the device reported, including ones the renderer cannot show. Renderable
    /// filters it for the pickers, while FindExact in RebuildFormatChoices searches the full list.
    /// </summary>
    private IReadOnlyList<VideoFormat> _formats = [];
    /// <summary>Counts format loads, so only the latest one fills the pickers and clears the busy flag.</summary>
    private int _formatLoads;
    /// <summary>
    /// True when the audio input should be re-paired to whichever input belongs to the selected
    /// video device. Set from settings and from the user's choice in OnSelectedInputChanged.
    /// </summary>
    private bool _inputFollowsVideo;
    /// <summary>
    /// Set while device or audio lists are rebuilt, so the device, input and output handlers do
    /// nothing; the rebuilding code then loads formats and restores audio itself.
    /// </summary>
    private bool _suppressSelectionEvents;
    /// <summary>
    /// True from a start request until a stop request or the projection ending.
    /// RestartAudioIfProjecting and the status handler use it to tell whether audio should run.
    /// </summary>
    private bool _audioWanted;
    /// <summary>
    /// Makes the saved auto-start run at most once, after the first RefreshDevicesAsync.
    /// </summary>
    private bool _autoStartDone;
    /// <summary>
    /// Set by RebuildFormatChoices, so the format-picker handlers and SaveFormat ignore the
    /// selections it makes itself.
    /// </summary>
    private bool _rebuildingFormats;

    /// <summary>
    /// Automatic or manual format; IsManualFormat is re-raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualFormat))]
    private Option<FormatMode>? selectedFormatMode;

    [ObservableProperty] private Option<(int Width, int Height)>? selectedResolution;
    [ObservableProperty] private Option<FrameRate>? selectedFrameRate;
    [ObservableProperty] private Option<VideoSubtype>? selectedSubtype;

    [ObservableProperty] private Option<MonitorInfo>? selectedMonitor;

    /// <summary>
    /// Like _rebuildingFormats, but for the monitor list: it keeps OnSelectedMonitorChanged from
    /// saving or moving the window during RebuildMonitors.
    /// </summary>
    private bool _rebuildingMonitors;

    /// <summary>
    /// Order matters here. The option lists must exist before the saved selections are looked up in
    /// them. The selections are written to backing fields, so no change handler runs on a
    /// half-built object. The live video and A/V values are then applied explicitly.
    /// </summary>
    public MainViewModel(IDeviceCatalog catalog, IVideoProjection projection, IAudioEngine audio,
        ISettingsStore store, AppSettings settings)
    {
        _catalog = catalog;
        _projection = projection;
        _audio = audio;
        _store = store;
        _settings = settings;
        // The object must be created on the UI thread: this dispatcher receives all marshalled
        // events and runs the timers.
        _dispatcher = Dispatcher.CurrentDispatcher;

        MatrixOptions =
        [
            new(ColorMatrixSetting.Auto, UiText.Get("Color.Auto")),
            new(ColorMatrixSetting.Bt709, UiText.Get("Color.Bt709")),
            new(ColorMatrixSetting.Bt601, UiText.Get("Color.Bt601"))
        ];
        RangeOptions =
        [
            new(ColorRangeSetting.Auto, UiText.Get("Color.Auto")),
            new(ColorRangeSetting.Limited, UiText.Get("Color.Limited")),
            new(ColorRangeSetting.Full, UiText.Get("Color.Full"))
        ];
        PresentModeOptions =
        [
            new(PresentMode.LowLatency, UiText.Get("Present.LowLatency")),
            new(PresentMode.VSync, UiText.Get("Present.VSync"))
        ];
        ScalingOptions =
        [
            new(ScalingMode.Fit, UiText.Get("Scaling.Fit")),
            new(ScalingMode.Stretch, UiText.Get("Scaling.Stretch")),
            new(ScalingMode.Fill, UiText.Get("Scaling.Fill")),
            new(ScalingMode.PixelExact, UiText.Get("Scaling.PixelExact"))
        ];

        BufferProfileOptions =
        [
            new(AudioBufferProfile.Low, UiText.Get("Buffer.Low")),
            new(AudioBufferProfile.Normal, UiText.Get("Buffer.Normal")),
            new(AudioBufferProfile.Safe, UiText.Get("Buffer.Safe"))
        ];

        DisplaySettings display = settings.Display;
        selectedMatrix = MatrixOptions.First(o => o.Value == display.ColorMatrix);
        selectedRange = RangeOptions.First(o => o.Value == display.ColorRange);
        selectedPresentMode = PresentModeOptions.First(o => o.Value == display.PresentMode);
        selectedScaling = ScalingOptions.First(o => o.Value == display.Scaling);
        selectedBufferProfile = BufferProfileOptions.First(o => o.Value == settings.Audio.BufferProfile);

        startFullscreen = display.StartFullscreen;
        statsVisible = settings.App.ShowStatsOnStart;
        _audio.Parameters.BufferProfile = settings.Audio.BufferProfile;
        // The offset loaded is the one stored for the saved output.
        avOffsetMs = settings.Audio.AvOffsetFor(settings.Audio.OutputId);
        ApplyAvOffset();
        ApplyLiveVideoSettings();

        statusText = UiText.Get("Status.Ready");
        audioStatusText = string.Empty;
        _inputFollowsVideo = settings.Audio.InputFollowsVideo;
        // Settings store volume as 0–1 and the panel uses 0–100, so 0.755 shows as 76.
        volume = Math.Round(settings.Audio.Volume * 100);
        muted = settings.Audio.Muted;
        _audio.Parameters.Volume = (float)settings.Audio.Volume;
        _audio.Parameters.Muted = settings.Audio.Muted;

        // The projection window is told the fullscreen key directly; HandleKey repeats this
        // whenever the binding changes.
        _projection.SetFullscreenKey(settings.Hotkeys.ToggleFullscreen.VirtualKey);

        // Every handler attached here is detached again in Dispose.
        _projection.StatusChanged += OnProjectionStatusChanged;
        _projection.KeyPressed += OnProjectionKeyPressed;
        _projection.MouseActivity += OnProjectionMouseActivity;
        _projection.ContextMenuRequested += OnProjectionContextMenuRequested;
        _projection.ContextMenuCommand += OnProjectionContextMenuCommand;
        // Written to the backing field, so OnAutoStartProjectionChanged does not save the loaded
        // value straight back.
        autoStartProjection = settings.App.AutoStartProjection;
        _audio.StatusChanged += OnAudioStatusChanged;
        _catalog.Changed += OnCatalogChanged;
        // Watching starts only after OnCatalogChanged is attached.
        _catalog.StartWatching();

        // WPF dispatcher timers already marshal back to this thread.
        _statsTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
            (_, _) => UpdateStats(), _dispatcher);
        // This DispatcherTimer constructor starts the timer, so the save timer is stopped at once
        // and runs only after ScheduleSave arms it. Statistics are polled every 500 ms.
        _saveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
            (_, _) => SaveNow(), _dispatcher);
        _saveTimer.Stop();
        _statsTimer.Start();

        // Runs last, after the timers and event subscriptions above are in place.
        InitializeAdvancedAudio(settings);
    }

    /// <summary>
    /// Stop is offered while the projection is Starting, Running or Reconnecting, because
    /// IsProjecting covers all three.
    /// </summary>
    public string ProjectButtonText => IsProjecting ? UiText.Get("Panel.Stop") : UiText.Get("Panel.Project");

    /// <summary>
    /// Three cases: during capture the prompt is shown; with a pending message, the bound key name
    /// is followed by a dash and the message; otherwise only the key name is shown.
    /// </summary>
    public string FullscreenKeyText => IsCapturingKey
        ? UiText.Get("Panel.PressKey")
        : !string.IsNullOrEmpty(KeyMessage) ? $"{_settings.Hotkeys.ToggleFullscreen.Name} — {KeyMessage}"
            : _settings.Hotkeys.ToggleFullscreen.Name;

    /// <summary>
    /// Passed to HotkeyMap.Map, so the user's fullscreen binding is recognised alongside the fixed
    /// keys.
    /// </summary>
    public int FullscreenVirtualKey => _settings.Hotkeys.ToggleFullscreen.VirtualKey;

    public bool IsActive => IsProjecting;

    /// <summary>
    /// Starting and Reconnecting count as projecting, so stop requests and audio restarts apply to
    /// them too; Stopping, Idle and Error do not.
    /// </summary>
    private bool IsProjecting => State is VideoProjectionState.Starting or VideoProjectionState.Running
        or VideoProjectionState.Reconnecting;

    public void Dispose()
    {
        _statsTimer.Stop();
        // A pending save is flushed on dispose; otherwise the last changes within the 500 ms
        // window would be lost. Written here rather than on a worker, which process exit would cut off.
        if (_saveTimer.IsEnabled)
        {
            // Written synchronously on the calling thread, unlike SaveNow, which hands the write
            // to a worker; this happens only when a save is still pending.
            _saveTimer.Stop();
            _store.Save(_settings);
        }

        _projection.StatusChanged -= OnProjectionStatusChanged;
        _projection.KeyPressed -= OnProjectionKeyPressed;
        _projection.MouseActivity -= OnProjectionMouseActivity;
        _projection.ContextMenuRequested -= OnProjectionContextMenuRequested;
        _projection.ContextMenuCommand -= OnProjectionContextMenuCommand;
        _meterTimer.Stop();
        _audio.StatusChanged -= OnAudioStatusChanged;
        _catalog.Changed -= OnCatalogChanged;
    }

    /// <summary>Asks the view to bring the panel window forward again.</summary>
    public event EventHandler? ShowPanelRequested;

    /// <summary>A short status notice; the view shows it as a brief popup.</summary>
    public event EventHandler<string>? ToastRequested;

    public string AvOffsetText => UiText.Format("AvOffset.Value", AvOffsetMs);

    public nint ProjectionWindowHandle => _projection.WindowHandle;

    /// <summary>
    /// Narrower than IsProjecting because Starting is excluded, so fullscreen toggles and monitor
    /// moves only act on an open projection.
    /// </summary>
    public bool IsRunning => State is VideoProjectionState.Running or VideoProjectionState.Reconnecting;

    /// <summary>Called by the panel window for non-global keys while it has focus.</summary>
    public bool HandleKey(int virtualKey, string keyName)
    {
        // While capturing, every key returns true, so it is not also run as a hotkey. Escape
        // cancels and keeps the old binding.
        if (IsCapturingKey)
        {
            if (virtualKey == KeyBinding.VkEscape)
            {
                IsCapturingKey = false;
                return true;
            }

            // A rejected key keeps capture on and shows a message, so another key can be tried.
            if (!KeyBinding.IsAllowed(virtualKey))
            {
                KeyMessage = UiText.Get("Panel.KeyNotAllowed");
                return true;
            }

            // The binding keeps the panel's key name and is pushed to the projection window as
            // well, so both windows use the new key.
            var binding = new KeyBinding(virtualKey, keyName);
            _settings = _settings with
            {
                Hotkeys = _settings.Hotkeys with { ToggleFullscreen = binding }
            };
            _projection.SetFullscreenKey(virtualKey);
            KeyMessage = string.Empty;
            IsCapturingKey = false;
            Logger.Information("Fullscreen key changed to {Key} (VK 0x{Vk:X2})", keyName, virtualKey);
            ScheduleSave();
            return true;
        }

        // Outside capture, the key and the currently held modifiers are mapped to an action; the
        // return value tells the window whether the key was handled.
        var action = HotkeyMap.Map(virtualKey, CurrentModifiers(), FullscreenVirtualKey);
        return ExecuteHotkey(action, fromProjection: false);
    }

    /// <summary>Runs a bound action; returns false when it did not apply.</summary>
    public bool ExecuteHotkey(HotkeyAction action, bool fromProjection)
    {
        // Returns true only when the action ran. Fullscreen actions need a running projection, and
        // unmapped actions fall through to default.
        switch (action)
        {
            case HotkeyAction.ToggleFullscreen:
                if (!IsRunning)
                {
                    return false;
                }

                _projection.ToggleFullscreen();
                return true;

            case HotkeyAction.ExitFullscreen:
                // ExitFullscreen is declined when the key came from the projection window or when
                // not fullscreen, and false leaves the key unhandled.
                if (!IsRunning || !_projection.IsFullscreen || fromProjection)
                {
                    return false;
                }

                _projection.ToggleFullscreen();
                return true;

            case HotkeyAction.ToggleMute:
                Muted = !Muted;
                Toast(UiText.Get(Muted ? "Toast.Muted" : "Toast.Unmuted"));
                return true;

            // Volume moves in steps of 5 within 0–100. The property change goes through
            // OnVolumeChanged, which sets the engine and saves.
            case HotkeyAction.VolumeUp:
                Volume = Math.Min(100, Volume + 5);
                Toast(UiText.Format("Toast.Volume", Volume));
                return true;

            case HotkeyAction.VolumeDown:
                Volume = Math.Max(0, Volume - 5);
                Toast(UiText.Format("Toast.Volume", Volume));
                return true;

            case HotkeyAction.AvOffsetPlus10:
                ChangeAvOffset(10);
                return true;

            case HotkeyAction.AvOffsetMinus10:
                ChangeAvOffset(-10);
                return true;

            case HotkeyAction.AvOffsetPlus1:
                ChangeAvOffset(1);
                return true;

            case HotkeyAction.AvOffsetMinus1:
                ChangeAvOffset(-1);
                return true;

            case HotkeyAction.AvOffsetReset:
                ResetAvOffset();
                return true;

            case HotkeyAction.ToggleStats:
                StatsVisible = !StatsVisible;
                return true;

            case HotkeyAction.NextMonitor:
                SelectNextMonitor();
                return true;

            case HotkeyAction.ShowPanel:
                ShowPanelRequested?.Invoke(this, EventArgs.Empty);
                return true;

            case HotkeyAction.ToggleProjection:
                // Only stops, like the Stop menu item: nothing happens when no projection runs.
                // Goes through the command so it follows CanToggle: nothing happens while busy or
                // stopping.
                if (!IsProjecting || !ToggleProjectionCommand.CanExecute(null))
                {
                    return false;
                }

                ToggleProjectionCommand.Execute(null);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Reads the live WPF keyboard state, for keys from the panel; keys from the projection window
    /// carry their own modifiers.
    /// </summary>
    private static KeyModifiers CurrentModifiers()
    {
        KeyModifiers modifiers = 0;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            modifiers |= KeyModifiers.Ctrl;
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            modifiers |= KeyModifiers.Alt;
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            modifiers |= KeyModifiers.Shift;
        }

        return modifiers;
    }

    /// <summary>Keys pressed while the projection window has focus.</summary>
    private void OnProjectionKeyPressed(int virtualKey, KeyModifiers modifiers)
    {
        // Mapped and run on the dispatcher with fromProjection true, so ExitFullscreen is declined
        // for these keys.
        _dispatcher.BeginInvoke(() =>
        {
            HotkeyAction action = HotkeyMap.Map(virtualKey, modifiers, FullscreenVirtualKey);
            ExecuteHotkey(action, fromProjection: true);
        });
    }

    /// <summary>
    /// Raises ToastRequested; nothing happens without a subscriber.
    /// </summary>
    private void Toast(string text) => ToastRequested?.Invoke(this, text);

    private void ApplyLiveVideoSettings()
    {
        // Writes straight into the projection's live settings object. Also called once from the
        // constructor, because the selections are set there without running their handlers.
        LiveVideoSettings live = _projection.Live;
        live.Matrix = SelectedMatrix.Value;
        live.Range = SelectedRange.Value;
        live.Scaling = SelectedScaling.Value;
        live.PresentMode = SelectedPresentMode.Value;
    }

    private void SaveDisplaySettings()
    {
        // Collects all display choices into one copy, so each picker handler can call this
        // whichever value changed.
        _settings = _settings with
        {
            Display = _settings.Display with
            {
                ColorMatrix = SelectedMatrix.Value,
                ColorRange = SelectedRange.Value,
                Scaling = SelectedScaling.Value,
                PresentMode = SelectedPresentMode.Value,
                StartFullscreen = StartFullscreen
            }
        };
        ScheduleSave();
    }

    [RelayCommand]
    private void ChangeFullscreenKey()
    {
        // Starting capture clears any old message; HandleKey then consumes the next key.
        KeyMessage = string.Empty;
        IsCapturingKey = true;
    }

    /// <summary>
    /// Enumerates devices on a worker thread, then rebuilds every dependent list on the UI thread.
    /// The command is disabled while busy and in any state other than Idle or Error.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    public async Task RefreshDevicesAsync()
    {
        IsBusy = true;
        StatusText = UiText.Get("Status.Enumerating");

        try
        {
            // Refresh runs on the thread pool; after the await, execution resumes on the
            // dispatcher, where the collections are changed.
            await Task.Run(_catalog.Refresh);
            EnumerationResult<VideoDeviceInfo> result = new(_catalog.VideoDevices, _catalog.LastIssues);

            // Taken before the list is cleared, so the previous choice can still be found by id
            // afterwards.
            string? previousId = SelectedDevice?.Id;

            // Suppression stops OnSelectedDeviceChanged from starting format loads and audio
            // rebuilds for the intermediate selections; these steps run once, explicitly, below.
            _suppressSelectionEvents = true;
            try
            {
                Devices.Clear();
                foreach (VideoDeviceInfo device in result.Items)
                {
                    Devices.Add(device);
                }

                // Prefer the saved device, then the previously selected one, then the first.
                SelectedDevice = DeviceMatcher.FindVideo(Devices,
                    _settings.Video.DeviceId, _settings.Video.DeviceName)
                    ?? (previousId is string id ? Devices.FirstOrDefault(d => d.Id == id) : null)
                    ?? Devices.FirstOrDefault();
            }
            finally
            {
                _suppressSelectionEvents = false;
            }

            // The audio lists depend on the selected device for the suggested input, and the
            // monitors are rebuilt here too. Formats come last and are awaited, so the status
            // below reflects the final result.
            RebuildAudioLists();
            RestoreAudioSelection();
            RebuildMonitors();

            // LoadFormatsAsync writes its own status, which the branch below then replaces.
            await LoadFormatsAsync(SelectedDevice);

            // Empty or partially unreadable results use the dedicated diagnostic.
            if (result.Issues.Count > 0 && Devices.Count == 0)
            {
                SetStatus(UiText.Get("Status.DeviceEnumFailed"), StatusKind.Error);
                Logger.Warning("Video device enumeration returned issues and no devices");
            }
            else if (result.Issues.Count > 0)
            {
                SetStatus(UiText.Format("Status.DevicesFoundWithIssues",
                    Devices.Count, result.Issues.Count), StatusKind.Warning);
                Logger.Warning("Video device enumeration succeeded with issues: {Issues}", result.Issues.Count);
            }
            else
            {
                // Without issues, an empty list is a warning and any devices mean ready.
                SetStatus(Devices.Count == 0 ? UiText.Get("Status.NoDevices") : UiText.Get("Status.Ready"), Devices.Count == 0 ? StatusKind.Warning : StatusKind.Ready);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one from the catalog refresh, lands here; the text comes from
            // ErrorMessages.
            SetStatus(ErrorMessages.For(ex), StatusKind.Error);
            Logger.Error(ex, "Video device enumeration failed ({HResult})", HResultFormatter.Format(ex.HResult));
        }
        finally
        {
            // Cleared here as well as by LoadFormatsAsync, so busy also ends when enumeration
            // fails before any formats load.
            IsBusy = false;
        }

        // The saved auto-start is honoured once, after the first device load.
        bool autoStart = AutoStartProjection && !_autoStartDone;
        // Marked done even when auto-start is off or the command cannot run, so later refreshes
        // never start a projection on their own.
        _autoStartDone = true;
        if (autoStart && ToggleProjectionCommand.CanExecute(null))
        {
            await ToggleProjectionAsync();
        }
    }

    /// <summary>
    /// One command for both directions: it stops when IsProjecting, and otherwise starts with the
    /// current picker values.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggle))]
    public async Task ToggleProjectionAsync()
    {
        if (IsProjecting)
        {
            // Cleared first, so status events that arrive during the stop neither restart nor stop
            // audio again.
            _audioWanted = false;
            // Video and audio stop concurrently, and both must finish before the audio status is
            // cleared.
            await Task.WhenAll(_projection.StopAsync(), _audio.StopAsync());
            AudioStatusText = string.Empty;
            return;
        }

        if (SelectedDevice is null)
        {
            return;
        }

        // The request copies all current choices. BuildFormatRequest falls back to automatic
        // unless the mode is manual and all three pickers are set.
        var request = new VideoProjectionRequest(SelectedDevice, BuildFormatRequest())
        {
            Matrix = SelectedMatrix.Value,
            Range = SelectedRange.Value,
            Scaling = SelectedScaling.Value,
            PresentMode = SelectedPresentMode.Value,
            StartFullscreen = StartFullscreen,
            Monitor = SelectedMonitor?.Value
        };

        // Audio starts alongside video, not after it. _audioWanted is set first, so an Idle or
        // Error status event can stop audio again if video fails.
        _audioWanted = true;
        Task audioTask = StartAudioAsync();

        try
        {
            // A failed video start is only logged here, and the audio task is still awaited below.
            await _projection.StartAsync(request);
        }
        catch (Exception ex)
        {
            Logger.Warning("Video start failed: {Message}", ex.Message);
        }

        await audioTask;
    }

    /// <summary>
    /// The pattern binds before &amp;&amp;, so this reads as not busy and State being Idle or
    /// Error.
    /// </summary>
    private bool CanRefresh() => !IsBusy && State is VideoProjectionState.Idle or VideoProjectionState.Error;

    /// <summary>
    /// Stopping is allowed without a device and starting only with one; neither is allowed while
    /// busy or while a stop is under way.
    /// </summary>
    private bool CanToggle() => !IsBusy && (IsProjecting || SelectedDevice is not null) && State != VideoProjectionState.Stopping;

    /// <summary>Rebuilds the audio branches for the selected video device.</summary>
    private void RebuildAudioLists()
    {
        // The previous flag is restored rather than cleared, so a call made while suppression is
        // already on leaves it on.
        bool wasSuppressed = _suppressSelectionEvents;
        _suppressSelectionEvents = true;
        try
        {
            // The paired input is looked up once and only used to mark its entry as suggested.
            AudioDeviceInfo? paired = SelectedDevice is not null
                ? _catalog.FindPairedAudioInput(SelectedDevice)?.AudioInput : null;

            AudioInputs.Clear();
            // Index 0 of each list is an entry with no device (none for inputs, system default for
            // outputs); RestoreAudioSelection falls back to these first entries.
            AudioInputs.Add(new Option<AudioDeviceInfo?>(null, UiText.Get("Audio.None")));
            foreach (AudioDeviceInfo audio in _catalog.AudioInputs)
            {
                string label = paired is not null && audio.Id == paired.Id
                    ? UiText.Format("Audio.Suggested", audio.Name)
                    : audio.Name;
                AudioInputs.Add(new Option<AudioDeviceInfo?>(audio, label));
            }

            AudioOutputs.Clear();
            AudioOutputs.Add(new Option<AudioDeviceInfo?>(null, UiText.Get("Audio.SystemDefault")));
            foreach (AudioDeviceInfo output in _catalog.AudioOutputs)
            {
                AudioOutputs.Add(new Option<AudioDeviceInfo?>(output, output.Name));
            }
        }
        finally
        {
            _suppressSelectionEvents = wasSuppressed;
        }
    }

    private void RestoreAudioSelection()
    {
        // Unlike RebuildAudioLists, this clears the flag unconditionally on exit; its callers run
        // it after their own suppressed section has ended.
        _suppressSelectionEvents = true;
        try
        {
            AudioSettings audio = _settings.Audio;

            // Follow the video device: re-pair whenever it changes.
            Option<AudioDeviceInfo?>? match = null;
            // Example: with following on and a new capture device whose paired input is listed,
            // that entry wins over any saved id.
            if (_inputFollowsVideo && SelectedDevice is not null)
            {
                AudioDeviceInfo? paired = _catalog.FindPairedAudioInput(SelectedDevice)?.AudioInput;
                match = AudioInputs.FirstOrDefault(o => o.Value is not null && paired is not null && o.Value.Id == paired.Id);
            }

            // Otherwise prefer the saved id, then the saved name, then the first entry.
            match ??= (audio.InputId is not null || _inputFollowsVideo
                    ? AudioInputs.FirstOrDefault(o => o.Value?.Id == audio.InputId)
                        ?? AudioInputs.FirstOrDefault(o => o.Value is not null && o.Value.Name == audio.InputName)
                    : null)
                ?? AudioInputs.FirstOrDefault();

            // Without a pairing match, the order is saved id, then saved name, then the first
            // entry (none). With no saved id and following off, the lookup is skipped and none is
            // chosen; a null saved id while following matches the none entry itself, whose Id is
            // null too.
            SelectedInput = match ?? AudioInputs.FirstOrDefault();

            // Outputs fall back the same way and end at the system-default entry; a null saved id
            // goes straight there.
            SelectedOutput = audio.OutputId is not null
                ? AudioOutputs.FirstOrDefault(o => o.Value?.Id == audio.OutputId)
                    ?? AudioOutputs.FirstOrDefault(o => o.Value is not null && o.Value.Name == audio.OutputName)
                    ?? AudioOutputs.FirstOrDefault()
                : AudioOutputs.FirstOrDefault();
        }
        finally
        {
            _suppressSelectionEvents = false;
        }
    }

    private async Task StartAudioAsync()
    {
        // With none selected, any running audio is stopped and the off text is shown instead of
        // starting.
        AudioDeviceInfo? input = SelectedInput?.Value;
        if (input is null)
        {
            AudioStatusText = UiText.Get("Audio.Off");
            await _audio.StopAsync();
            return;
        }

        AudioStatusText = UiText.Get("Audio.Starting");
        try
        {
            // A failed start is only logged and not rethrown, so ToggleProjectionAsync can await
            // this task without failing.
            await _audio.StartAsync(new AudioRequest(input, SelectedOutput?.Value));
        }
        catch (Exception ex)
        {
            Logger.Warning("Audio start failed: {Message}", ex.Message);
        }
    }

    /// <summary>Restarts audio with the newly chosen devices while a projection is running.</summary>
    private void RestartAudioIfProjecting()
    {
        // Both checks are needed: _audioWanted is already false after a stop request, even while
        // the state still reads as projecting.
        if (_audioWanted && IsProjecting)
        {
            _ = StartAudioAsync();
        }
    }

    private async Task LoadFormatsAsync(VideoDeviceInfo? device)
    {
        // The pickers are emptied first, so they never show the previous device's formats while
        // loading, and stay empty when no device is selected.
        _formats = [];
        RebuildFormatChoices();
        if (device is null)
        {
            return;
        }

        // Example: device A's load gets number 1, then device B is chosen and gets 2. When A's
        // enumeration finishes, 1 is not 2, so it returns without filling the pickers, and its
        // finally leaves IsBusy to load 2.
        int load = ++_formatLoads;
        IsBusy = true;
        StatusText = UiText.Get("Status.LoadingFormats");
        try
        {
            // GetFormats runs on the thread pool; the result is applied on the UI thread after the
            // await.
            EnumerationResult<VideoFormat> result = await Task.Run(() => _catalog.GetFormats(device));
            if (load != _formatLoads)
            {
                return;   // a later device change owns the pickers now
            }

            _formats = result.Items;
            RebuildFormatChoices();

            // Issues together with an empty list are reported as a busy device; issues alongside
            // usable formats still read as ready.
            SetStatus(result.Issues.Count > 0 && _formats.Count == 0 ? UiText.Get("Error.DeviceBusy") : UiText.Get("Status.Ready"), result.Issues.Count > 0 && _formats.Count == 0 ? StatusKind.Error : StatusKind.Ready);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Loading formats failed ({HResult})", HResultFormatter.Format(ex.HResult));
            SetStatus(ErrorMessages.For(ex), StatusKind.Error);
        }
        finally
        {
            if (load == _formatLoads)
            {
                IsBusy = false;
            }
        }
    }

    // The event fires on the capture thread; marshal before touching UI properties.
    private void OnProjectionStatusChanged(object? sender, VideoProjectionStatusEventArgs e)
    {
        _dispatcher.BeginInvoke(() =>
        {
            State = e.State;
            // Only an Error state carries an action button; any other state clears it.
            VideoErrorAction = e.State == VideoProjectionState.Error
                ? ErrorMessages.VideoActionFor(e.Error)
                : ErrorAction.None;
            // IsRunning and ProjectionWindowHandle are computed rather than generated, so their
            // notifications are raised here.
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(ProjectionWindowHandle));
            ApplyProjectionState(e);

            // Audio runs with the projection; stop it once the projection has ended or failed.
            if (e.State is VideoProjectionState.Idle or VideoProjectionState.Error && _audioWanted)
            {
                // Cleared first, so this runs once per stop; the engine stop is not awaited.
                _audioWanted = false;
                _ = _audio.StopAsync();
            }

            // CanRefresh depends on State, which does not re-raise RefreshDevicesCommand by
            // itself.
            RefreshDevicesCommand.NotifyCanExecuteChanged();
        });
    }

    private void OnAudioStatusChanged(object? sender, AudioStatusEventArgs e)
    {
        _dispatcher.BeginInvoke(() =>
        {
            // An Error state shows the error text and its action; Running shows the output
            // reported by the engine's stats.
            AudioErrorAction = e.State == AudioEngineState.Error
                ? ErrorMessages.AudioActionFor(e.Error)
                : ErrorAction.None;
            AudioStatusText = e.State switch
            {
                AudioEngineState.Starting => UiText.Get("Audio.Starting"),
                AudioEngineState.Reconnecting => UiText.Get("Audio.Reconnecting"),
                AudioEngineState.Running => UiText.Format("Audio.Playing", _audio.ReadStats().Output),
                AudioEngineState.Error => ErrorMessages.ForAudio(e.Error),
                _ => string.Empty
            };
        });
    }

    /// <summary>
    /// Read on the UI timer. Nothing waits in here: device work stays off this thread.
    /// </summary>
    private void UpdateStats()
    {
        // Statistics exist only for a Running projection; otherwise all three texts are emptied,
        // so stale numbers disappear.
        if (State != VideoProjectionState.Running)
        {
            StatsText = string.Empty;
            AudioStatsText = string.Empty;
            OverlayStatsText = string.Empty;
            return;
        }

        VideoPipelineStats video = _projection.ReadStats();
        // Audio stats are read only while the engine runs. A null value selects the no-audio
        // overlay line and clears the panel line.
        AudioPipelineStats? audio = _audio.State == AudioEngineState.Running ? _audio.ReadStats() : null;

        // Five overlay lines: format, frame rates and drops, latency, audio buffer, and
        // presentation mode with the adapter.
        OverlayStatsText = string.Join(Environment.NewLine,
            UiText.Format("Overlay.Line1", video.ActiveFormat, video.ColorSpace, video.UploadPath),
            UiText.Format("Overlay.Line2", video.InputFps, video.PresentedFps,
                video.FramesDropped, video.DroppedPerSecond),
            UiText.Format("Overlay.Line3", video.LatencyAverageMs, video.LatencyP95Ms),
            // Keep the line whether or not audio is running, so the overlay does not
            // change height (and leave an empty row behind) when playback stops.
            audio is null
                ? UiText.Get("Overlay.NoAudio")
                : UiText.Format("Overlay.Line4", audio.BufferLevelMs, audio.BufferTargetMs,
                    audio.DriftPpm, audio.Underruns),
            UiText.Format("Overlay.Line5", video.VSync ? UiText.Get("Present.VSyncShort")
                : video.TearingActive ? UiText.Get("Present.Tearing") : UiText.Get("Present.NoTearing"),
                video.Adapter));

        // The panel's shorter three-line summary of the same video figures.
        StatsText = string.Join(Environment.NewLine,
            UiText.Format("Stats.Line1", video.InputFps, video.PresentedFps, video.FramesDropped),
            UiText.Format("Stats.Line2", video.LatencyAverageMs, video.LatencyP95Ms, video.UploadPath),
            UiText.Format("Stats.Line3", video.ActiveFormat, video.ColorSpace, video.Adapter));
        // More than one second without a frame counts as no signal. The check runs on each 500 ms
        // tick, so the status changes within half a second of crossing the threshold.
        UpdateNoSignal(video.MillisecondsSinceLastFrame > 1000);
        if (audio is not null)
        {
            AudioStatsText = UiText.Format("Audio.StatsLine", audio.BufferLevelMs, audio.BufferTargetMs, audio.DriftPpm, audio.Underruns);
        }
        else
        {
            AudioStatsText = string.Empty;
        }
    }

    /// <summary>Restarts the save countdown so a burst of changes is written once.</summary>
    private void ScheduleSave()
    {
        // Example: changes at 0, 200 and 400 ms restart the 500 ms countdown each time, giving one
        // write at about 900 ms.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveNow()
    {
        // Stopped first, so the timer ticks once per burst instead of every 500 ms.
        _saveTimer.Stop();
        // The reference is taken on the UI thread; later changes create new objects and leave this
        // write unchanged.
        AppSettings snapshot = _settings;
        // The write runs on a worker thread and is not awaited.
        _  = Task.Run(() => _store.Save(snapshot));
    }

    public bool IsManualFormat => SelectedFormatMode?.Value == FormatMode.Manual;

    /// <summary>Formats that the renderer can actually show.</summary>
    private IEnumerable<VideoFormat> Renderable => _formats.Where(f => f.IsRenderable && f.FrameRate.IsValid);

    /// <summary>
    /// The request is manual only when the mode is manual and all three pickers have a value; any
    /// missing piece sends an automatic request.
    /// </summary>
    private FormatRequest BuildFormatRequest()
    {
        if (IsManualFormat && SelectedResolution is not null && SelectedFrameRate is not null
            && SelectedSubtype is not null)
        {
            return FormatRequest.ManualFormat(
                SelectedResolution.Value.Width, SelectedResolution.Value.Height,
                SelectedFrameRate.Value, SelectedSubtype.Value);
        }

        return FormatRequest.Automatic;
    }

    /// <summary>Rebuilds the format pickers from the device's formats, keeping the saved manual format if it still exists.</summary>
    private void RebuildFormatChoices()
    {
        // While the flag is set, the handlers ignore the selections made below; the dependent
        // lists are rebuilt explicitly, in order, instead.
        _rebuildingFormats = true;
        try
        {
            // The automatic pick is computed from all formats and, when there is one, named in the
            // first mode entry.
            VideoFormat? automatic = FormatSelector.SelectAutomatic(_formats);

            FormatModes.Clear();
            FormatModes.Add(new Option<FormatMode>(FormatMode.Automatic,
                automatic is null
                    ? UiText.Get("Format.Automatic")
                    : UiText.Format("Format.AutomaticWith", automatic)));
            FormatModes.Add(new Option<FormatMode>(FormatMode.Manual, UiText.Get("Format.Manual")));

            Resolutions.Clear();
            // Resolutions are ordered by area computed as long, so the product cannot overflow
            // int; 1920×1080 (2,073,600) lists before 1280×720 (921,600).
            foreach ((int Width, int Height) resolution in Renderable
                .Select(f => (f.Width, f.Height))
                .Distinct()
                .OrderByDescending(r => r.Width * (long)r.Height))
            {
                Resolutions.Add(new Option<(int Width, int Height)>(resolution, $"{resolution.Width}×{resolution.Height}"));
            }

            FormatSettings saved = _settings.Video.Format;
            // Manual mode is kept only if the saved width, height, rate and subtype still exist
            // exactly among the device's formats; otherwise the picker shows automatic.
            bool wantsManual = saved.Mode == FormatMode.Manual
                && FormatSelector.FindExact(_formats, saved.Width, saved.Height,
                    new FrameRate(saved.FpsNumerator, saved.FpsDenominator), saved.Subtype) is not null;

            SelectedFormatMode = FormatModes[wantsManual ? 1 : 0];
            // The format-gone warning needs a non-empty list, so the empty rebuild at the start of
            // LoadFormatsAsync does not raise it.
            if (saved.Mode == FormatMode.Manual && !wantsManual && _formats.Count > 0)
            {
                SetStatus(UiText.Get("Error.FormatGone"), StatusKind.Warning);
            }

            (int Width, int Height) target = wantsManual
                ? (saved.Width, saved.Height)
                : automatic is null ? (0, 0) : (automatic.Width, automatic.Height);

            // Targets the saved or automatic resolution, otherwise the largest; (0, 0) matches
            // nothing and so falls to the first entry.
            SelectedResolution = Resolutions.FirstOrDefault(r => r.Value.Width == target.Width && r.Value.Height == target.Height)
                ?? Resolutions.FirstOrDefault();

            // Rates and then subtypes follow, each narrowed by the selection made before it.
            RebuildFrameRates(wantsManual ? new FrameRate(saved.FpsNumerator, saved.FpsDenominator) : automatic?.FrameRate);
            RebuildSubtypes(wantsManual ? saved.Subtype : automatic?.Subtype);
        }
        finally
        {
            _rebuildingFormats = false;
        }
    }

    private void RebuildFrameRates(FrameRate? preferred)
    {
        FrameRates.Clear();

        (int Width, int Height)? res = SelectedResolution?.Value;
        if (res is not null)
        {
            // Only rates offered at the chosen resolution, highest first; with no resolution the
            // list stays empty and the selection becomes null.
            foreach (FrameRate rate in Renderable
                .Where(f => f.Width == res.Value.Width && f.Height == res.Value.Height)
                .Select(f => f.FrameRate)
                .Distinct()
                .OrderByDescending(f => f))
            {
                FrameRates.Add(new Option<FrameRate>(rate, UiText.Format("Format.Fps", rate.ToDisplayString(CultureInfo.CurrentCulture))));
            }
        }

        // Keeps the preferred rate when it exists at this resolution, otherwise takes the highest.
        SelectedFrameRate = FrameRates.FirstOrDefault(f => preferred is not null && f.Value == preferred)
            ?? FrameRates.FirstOrDefault();
    }

    private void RebuildSubtypes(VideoSubtype? preferred)
    {
        Subtypes.Clear();

        (int Width, int Height)? res = SelectedResolution?.Value;
        FrameRate? fps = SelectedFrameRate?.Value;
        // Needs both a resolution and a rate; otherwise the list stays empty and the selection
        // becomes null.
        if (res is not null && fps is not null)
        {
            // Formats are ordered by FormatSelector.SubtypeRank, which also considers whether a
            // format seems decoded from MJPG; the first format seen for each subtype supplies its
            // label.
            foreach (VideoFormat format in Renderable
                .Where(f => f.Width == res.Value.Width && f.Height == res.Value.Height && f.FrameRate == fps.Value)
                .ToList()
                .OrderBy(f => FormatSelector.SubtypeRank(f.Subtype, FormatSelector.IsLikelyDecodedFromMjpg(f, _formats))))
            {
                string label = ThunderScreen.Logic.Video.VideoSubtypes.GetDisplayName(format.SubtypeGuid);
                // A decoded hint for such formats, a compressed hint for compressed ones,
                // otherwise the plain name.
                string text = FormatSelector.IsLikelyDecodedFromMjpg(format, _formats)
                    ? UiText.Format("Format.DecodedHint", label)
                    : format.IsCompressed ? UiText.Format("Format.CompressedHint", label) : label;

                // Several formats may share a subtype; list each subtype once.
                if (Subtypes.All(s => s.Value != format.Subtype))
                {
                    Subtypes.Add(new Option<VideoSubtype>(format.Subtype, text));
                }
            }
        }

        // Keeps the preferred subtype when offered, otherwise the best-ranked first entry.
        SelectedSubtype = Subtypes.FirstOrDefault(s => preferred is not null && s.Value == preferred)
            ?? Subtypes.FirstOrDefault();
    }

    /// <summary>
    /// Mode changes are saved straight away; SaveFormat returns early during rebuilds.
    /// </summary>
    partial void OnSelectedFormatModeChanged(Option<FormatMode>? value) => SaveFormat();

    partial void OnSelectedResolutionChanged(Option<(int Width, int Height)>? value)
    {
        if (_rebuildingFormats)
        {
            return;
        }

        // A user's resolution change narrows rates and subtypes again, keeping the current choices
        // where they still exist, then saves. Setting SelectedFrameRate inside can run
        // OnSelectedFrameRateChanged as well, and ScheduleSave merges the repeated saves.
        RebuildFrameRates(SelectedFrameRate?.Value);
        RebuildSubtypes(SelectedSubtype?.Value);
        SaveFormat();
    }

    partial void OnSelectedFrameRateChanged(Option<FrameRate>? value)
    {
        if (_rebuildingFormats)
        {
            return;
        }

        RebuildSubtypes(SelectedSubtype?.Value);
        SaveFormat();
    }

    partial void OnSelectedSubtypeChanged(Option<VideoSubtype>? value) => SaveFormat();

    /// <summary>Saves the manual format, or the automatic marker, for the selected device.</summary>
    private void SaveFormat()
    {
        if (_rebuildingFormats || SelectedFormatMode is null)
        {
            return;
        }

        // Manual mode with all three pickers set stores the full format; anything else stores a
        // new, default FormatSettings.
        var saved = SelectedFormatMode.Value == FormatMode.Manual
            && SelectedResolution is not null && SelectedFrameRate is not null && SelectedSubtype is not null
                ? new FormatSettings
                {
                    Mode = FormatMode.Manual,
                    Width = SelectedResolution.Value.Width,
                    Height = SelectedResolution.Value.Height,
                    FpsNumerator = SelectedFrameRate.Value.Numerator,
                    FpsDenominator = SelectedFrameRate.Value.Denominator,
                    Subtype = SelectedSubtype.Value
                }
                : new FormatSettings();

        // Only the format inside the video settings is replaced; the device id and name stay.
        _settings = _settings with { Video = _settings.Video with { Format = saved } };
        ScheduleSave();
    }

    private void RebuildMonitors()
    {
        _rebuildingMonitors = true;
        try
        {
            Monitors.Clear();
            // Ordered by monitor number, with a separate label for the primary monitor.
            foreach (MonitorInfo monitor in _catalog.Monitors.OrderBy(m => m.Number))
            {
                string label = monitor.IsPrimary
                    ? UiText.Format("Monitor.LabelPrimary", monitor.Number, monitor.FriendlyName)
                    : UiText.Format("Monitor.Label", monitor.Number, monitor.FriendlyName);
                Monitors.Add(new Option<MonitorInfo>(monitor, label));
            }

            string saved = _settings.Display.MonitorDeviceName;
            // Saved device name first, then the primary, then the first listed; with no monitors
            // the selection becomes null.
            SelectedMonitor = Monitors.FirstOrDefault(o => o.Value?.DeviceName == saved)
                ?? Monitors.FirstOrDefault(o => o.Value?.IsPrimary == true)
                ?? Monitors.FirstOrDefault();
        }
        finally
        {
            _rebuildingMonitors = false;
        }
    }

    /// <summary>Moves the projection to the next monitor. No-op while no monitor info is available.</summary>
    private void SelectNextMonitor()
    {
        if (Monitors.Count == 0)
        {
            return;
        }

        // Wraps around: with three monitors, index 2 goes to 0, and with none selected, index -1
        // goes to 0. IndexOf also gives -1 when the selected entry is no longer listed.
        int index = SelectedMonitor is null ? -1 : Monitors.IndexOf(SelectedMonitor);
        SelectedMonitor = Monitors[(index + 1) % Monitors.Count];
        Toast(SelectedMonitor.Label);
    }

    partial void OnSelectedMonitorChanged(Option<MonitorInfo>? value)
    {
        // Null selections and rebuild-time changes are ignored.
        if (_rebuildingMonitors || value?.Value is not MonitorInfo monitor)
        {
            return;
        }

        _settings = _settings with
        {
            Display = _settings.Display with { MonitorDeviceName = monitor.DeviceName }
        };
        ScheduleSave();

        // The window moves only while running or reconnecting; otherwise the choice is used by the
        // next start request.
        if (IsRunning)
        {
            _projection.MoveToMonitor(monitor);
        }
    }

    /// <summary>
    /// Primary button action for the last video error, set from status events and cleared on retry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VideoActionText), nameof(HasVideoAction))]
    private ErrorAction videoErrorAction;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AudioActionText), nameof(HasAudioAction))]
    private ErrorAction audioErrorAction;

    /// <summary>Label of the video error's primary button, or empty when there is none.</summary>
    public string VideoActionText => ErrorMessages.ActionText(VideoErrorAction);

    public bool HasVideoAction => VideoErrorAction != ErrorAction.None;

    public string AudioActionText => ErrorMessages.ActionText(AudioErrorAction);

    public bool HasAudioAction => AudioErrorAction != ErrorAction.None;

    private void OnCatalogChanged(object? sender, DeviceCatalogChangedEventArgs e)
    {
        // Posted to the dispatcher together with the kinds of change reported.
        _dispatcher.BeginInvoke(() => ApplyHotplug(e.Kind));
    }

    /// <summary>
    /// Updates the device lists after a device arrival or removal.
    /// </summary>
    private void ApplyHotplug(DeviceChangeKind kind)
    {
        // Any failure while applying the change is logged and not rethrown, since this runs from a
        // dispatcher callback.
        try
        {
            if (kind.HasFlag(DeviceChangeKind.Video))
            {
                VideoDeviceInfo? previous = SelectedDevice;
                _suppressSelectionEvents = true;
                try
                {
                    Devices.Clear();
                    foreach (VideoDeviceInfo device in _catalog.VideoDevices)
                    {
                        Devices.Add(device);
                    }

                    VideoSettings saved = _settings.Video;
                    // Keeps the previous device while it is still present, then the saved one,
                    // then the first only when not projecting. While projecting, losing the device
                    // leaves no selection rather than switching to another one.
                    SelectedDevice = (previous is null ? null : Devices.FirstOrDefault(d => d.Id == previous.Id))
                        ?? DeviceMatcher.FindVideo(Devices, saved.DeviceId, saved.DeviceName)
                        ?? (IsProjecting ? null : Devices.FirstOrDefault());
                }
                finally
                {
                    _suppressSelectionEvents = false;
                }

                // Formats reload only for a different device and never during a projection, so the
                // pickers of a running stream stay unchanged.
                if (SelectedDevice is not null && SelectedDevice.Id != previous?.Id && !IsProjecting)
                {
                    _ = LoadFormatsAsync(SelectedDevice);
                }

                // During a projection the status line is left alone, since it reflects the
                // projection state.
                if (!IsProjecting)
                {
                    SetStatus(Devices.Count == 0 ? UiText.Get("Status.NoDevices") : UiText.Get("Status.Ready"), Devices.Count == 0 ? StatusKind.Warning : StatusKind.Ready);
                }
            }

            // The audio lists are rebuilt for video changes too, because the suggested input
            // depends on the video device.
            if (kind.HasFlag(DeviceChangeKind.Video) || kind.HasFlag(DeviceChangeKind.AudioEndpoints)
                || kind.HasFlag(DeviceChangeKind.DefaultAudioOutput))
            {
                RebuildAudioLists();
                RestoreAudioSelection();
            }

            if (kind.HasFlag(DeviceChangeKind.Monitors))
            {
                RebuildMonitors();
            }

            // Device presence affects CanToggle, so the command is re-evaluated.
            ToggleProjectionCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Applying a hotplug change failed ({HResult})", HResultFormatter.Format(ex.HResult));
        }
    }

    /// <summary>Runs the primary action of the current video error.</summary>
    [RelayCommand]
    private async Task RunVideoErrorActionAsync()
    {
        // Opens the camera privacy settings, or retries a start when not already projecting; any
        // other action does nothing.
        switch (VideoErrorAction)
        {
            case ErrorAction.OpenCameraPrivacy:
                OpenSettingsPage("ms-settings:privacy-webcam");
                break;
            case ErrorAction.Retry:
                if (!IsProjecting && ToggleProjectionCommand.CanExecute(null))
                {
                    // Cleared before the retry, so the button disappears during the attempt.
                    VideoErrorAction = ErrorAction.None;
                    await ToggleProjectionAsync();
                }
                break;
        }
    }

    /// <summary>Runs the primary action of the current audio error.</summary>
    [RelayCommand]
    private async Task RunAudioErrorActionAsync()
    {
        switch (AudioErrorAction)
        {
            case ErrorAction.OpenMicPrivacy:
                OpenSettingsPage("ms-settings:privacy-microphone");
                break;
            case ErrorAction.Retry:
                // An audio retry applies only during a projection. It sets _audioWanted again, so
                // later events keep treating audio as wanted.
                if (IsProjecting)
                {
                    AudioErrorAction = ErrorAction.None;
                    _audioWanted = true;
                    await StartAudioAsync();
                }
                break;
        }
    }

    private static void OpenSettingsPage(string uri)
    {
        try
        {
            // ms-settings: URIs need shell execution to open the Windows Settings app; failures
            // are only logged.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not open {Uri}", uri);
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyDiagnosticsCommand))]
    private bool isCollectingDiagnostics;

    [ObservableProperty] private StatusKind statusKind;

    private bool CanCopyDiagnostics() => !IsCollectingDiagnostics;

    [RelayCommand(CanExecute = nameof(CanCopyDiagnostics))]
    private async Task CopyDiagnosticsAsync()
    {
        // The flag disables the command until the finally resets it, so only one collection runs
        // at a time.
        IsCollectingDiagnostics = true;
        SetStatus(UiText.Get("Diag.Collecting"), StatusKind.Busy);
        try
        {
            // The live state is read first, on the UI thread, because it reads view-model
            // properties and engine stats; only the collector runs on a worker.
            string live = DescribeLiveState();
            // Timebox limits the collection to DiagnosticsTimeout; a timeout or failure comes back
            // as an unsuccessful result.
            TimeboxResult<string> result = await Task.Run(() => Timebox.Run(
                () => new DiagnosticCollector(new PlatformServices()).Collect(),
                DiagnosticsTimeout, "diag.copy"));

            if (!result.Succeeded || result.Value is null)
            {
                // Both cases become an exception, so the catch below handles them with every other
                // failure.
                throw result.Error ?? new TimeoutException("The diagnostic collector did not finish.");
            }

            string text = live + Environment.NewLine + result.Value;
            // Runs after the await on the UI thread; the WPF clipboard needs that STA thread.
            Clipboard.SetText(text);
            // The disk copy is written in the background and not awaited; SaveReport logs its own
            // failures.
            _ = Task.Run(() => SaveReport(text));

            Toast(UiText.Get("Diag.Copied"));
            SetStatus(UiText.Get("Diag.Copied"), StatusKind.Ok);
            Logger.Information("Diagnostic report copied to the clipboard ({Length} chars)", text.Length);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Copying the diagnostic report failed ({HResult})",
                HResultFormatter.Format(ex.HResult));
            SetStatus(UiText.Get("Diag.Failed"), StatusKind.Error);
        }
        finally
        {
            IsCollectingDiagnostics = false;
        }
    }

    /// <summary>Keeps a copy on disk so the report still exists after the clipboard is reused.</summary>
    private static void SaveReport(string text)
    {
        try
        {
            // The path comes from AppPaths using local time, and its directory is created if
            // missing.
            string path = AppPaths.NewDiagnosticReportPath(DateTime.Now);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(path, text, new UTF8Encoding(true));
            Logger.Information("Diagnostic report also saved to {Path}", path);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not save the copied diagnostic report");
        }
    }

    /// <summary>What was actually running when the report was requested, if anything.</summary>
    private string DescribeLiveState()
    {
        var builder = new StringBuilder();
        builder.AppendLine("== Live session state ==");
        builder.AppendLine($"Video state: {State}; device: {SelectedDevice?.Name ?? "(none)"}");
        // Video stats are added only while running or reconnecting, and audio stats only for a
        // running engine.
        if (State is VideoProjectionState.Running or VideoProjectionState.Reconnecting)
        {
            builder.AppendLine("Video stats: " + _projection.ReadStats());
        }

        builder.AppendLine($"Audio state: {_audio.State}; input: {SelectedInput?.Value?.Name ?? "(none)"}; " +
            $"output: {SelectedOutput?.Value?.Name ?? "(system default)"}");
        if (_audio.State == AudioEngineState.Running)
        {
            builder.AppendLine("Audio stats: " + _audio.ReadStats());
        }

        // Volume is shown on its 0–100 panel scale, next to the engine's current buffer profile.
        builder.AppendLine($"Volume {Volume:0} %, muted {Muted}, A/V offset {AvOffsetMs} ms, " +
            $"buffer {_audio.Parameters.BufferProfile}");
        return builder.ToString();
    }

    /// <summary>
    /// Raised on the dispatcher for mouse activity over the projection window.
    /// </summary>
    public event EventHandler? OsdActivity;

    /// <summary>Shown with the no-signal message: the source may be sending HDCP-protected content, which capture cannot show.</summary>
    [ObservableProperty] private bool showHdcpHint;

    /// <summary>Text of the HDCP hint.</summary>
    public string HdcpHint => UiText.Get("Hint.Hdcp");

    /// <summary>Sets the status text together with its visual state.</summary>
    private void SetStatus(string text, StatusKind kind)
    {
        // Text and kind are always set together, so UpdateNoSignal can recognise its own status by
        // both.
        StatusText = text;
        StatusKind = kind;
    }

    private void ApplyProjectionState(VideoProjectionStatusEventArgs e)
    {
        // Maps each projection state to status text and kind; Running, Reconnecting and the
        // default case also reset the overlay message and the HDCP hint.
        switch (e.State)
        {
            case VideoProjectionState.Starting:
                SetStatus(UiText.Get("Status.Opening"), StatusKind.Busy);
                break;
            case VideoProjectionState.Running:
                // If the projection fell back to the automatic format, the format-gone warning
                // replaces the projecting text.
                SetStatus(e.FormatFellBackToAutomatic ? UiText.Get("Error.FormatGone") : UiText.Get("Status.Projecting"), e.FormatFellBackToAutomatic ? StatusKind.Warning : StatusKind.Ok);
                ProjectionMessage = string.Empty;
                ShowHdcpHint = false;
                break;
            case VideoProjectionState.Reconnecting:
                SetStatus(UiText.Get("Status.Reconnecting"), StatusKind.Warning);
                ProjectionMessage = UiText.Get("Message.Reconnecting");
                ShowHdcpHint = false;
                break;
            case VideoProjectionState.Stopping:
                SetStatus(UiText.Get("Status.Stopping"), StatusKind.Busy);
                break;
            // Error leaves ProjectionMessage and the HDCP hint as they were.
            case VideoProjectionState.Error:
                SetStatus(ErrorMessages.For(e.Error), StatusKind.Error);
                break;
            // Idle and any other state read as ready.
            default:
                SetStatus(UiText.Get("Status.Ready"), StatusKind.Ready);
                ProjectionMessage = string.Empty;
                ShowHdcpHint = false;
                break;
        }
    }

    private void UpdateNoSignal(bool noSignal)
    {
        // Called on each stats tick while running; every tick without a signal rewrites the
        // warning, the message and the hint.
        if (noSignal)
        {
            SetStatus(UiText.Get("Status.NoSignal"), StatusKind.Warning);
            ProjectionMessage = UiText.Get("Message.NoSignal");
            ShowHdcpHint = true;
            return;
        }

        // Recovery only undoes the no-signal warning itself, detected by kind and text; any other
        // status set in the meantime is left alone.
        if (StatusKind == StatusKind.Warning && StatusText == UiText.Get("Status.NoSignal"))
        {
            SetStatus(UiText.Get("Status.Projecting"), StatusKind.Ok);
            ProjectionMessage = string.Empty;
            ShowHdcpHint = false;
        }
    }

    /// <summary>Forwards mouse activity over the projection window to the view.</summary>
    private void OnProjectionMouseActivity()
    {
        _dispatcher.BeginInvoke(() => OsdActivity?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// Panel commands reuse ExecuteHotkey with fromProjection false, so buttons behave like the
    /// matching keys.
    /// </summary>
    [RelayCommand]
    private void ToggleMute() => ExecuteHotkey(HotkeyAction.ToggleMute, fromProjection: false);

    [RelayCommand]
    private void ToggleFullscreen() => ExecuteHotkey(HotkeyAction.ToggleFullscreen, fromProjection: false);

    [RelayCommand]
    private void ShowPanel() => ExecuteHotkey(HotkeyAction.ShowPanel, fromProjection: false);

    [RelayCommand]
    private async Task StopProjectionAsync()
    {
        // This guard keeps a stop request from ever starting a projection through the toggle.
        if (!IsProjecting)
        {
            return;
        }

        await ToggleProjectionAsync();
    }

    /// <summary>
    /// Loaded into the backing field by the constructor and read once, after the first device load,
    /// by RefreshDevicesAsync.
    /// </summary>
    [ObservableProperty] private bool autoStartProjection;

    partial void OnAutoStartProjectionChanged(bool value)
    {
        _settings = _settings with { App = _settings.App with { AutoStartProjection = value } };
        ScheduleSave();
    }
}
