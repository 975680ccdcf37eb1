/*
 * Builds the text report by running a fixed sequence of sections, each of which writes into the
 * shared `_report` builder in the order `Collect` calls them. Values produced by earlier sections
 * feed later ones: GPU data goes to the monitor section, and the video devices and audio inputs go
 * to the pairing section. The Media Foundation runtime started partway through is disposed only
 * after every section that uses it has run. A sticky timeout flag can prevent that disposal.
 * Sanitizing happens once, at the final `Build`, using the user name, profile path and machine
 * name.
 */
using System.Globalization;
using Serilog;
using ThunderScreen.App.Composition;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Diagnostics;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Logic.Threading;
using ThunderScreen.Logic.Video;
using ThunderScreen.Video.Capture;

namespace ThunderScreen.App.Diagnostics;

/// <summary>
/// Collects the information that explains "why don't I see my camera" and renders it into the report.
/// Every call into Media Foundation that can get stuck goes through <see cref="Timebox"/>: a
/// diagnostic that hangs reports nothing, which is the one thing it must never do. If a Media Foundation
/// call timed out, the runtime is not disposed afterwards, because the stuck call may still be using it.
/// </summary>
internal sealed partial class DiagnosticCollector
{
    /// <summary>How many log lines are embedded at the end of the report.</summary>
    public const int LogTailLines = 200;

    private static readonly ILogger Logger = Log.ForContext<DiagnosticCollector>();

    /// <summary>
    /// Per-call ceilings handed to `Timebox.Run`, each bounding one potentially stuck call;
    /// `DiagnosticMode.Run` separately bounds the whole collection.
    /// </summary>
    private static readonly TimeSpan GpuTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan MonitorTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan EnumerationTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan FormatsTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ContainerIdTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Applied once per active audio endpoint, so the worst-case wait grows with the number of
    /// active endpoints.
    /// </summary>
    private static readonly TimeSpan MixFormatTimeout = TimeSpan.FromSeconds(5);

    private readonly PlatformServices _services;
    private readonly DiagnosticReportBuilder _report = new();
    /// <summary>
    /// Sticky flag, only ever set with `|=` and never reset; once true, `Collect` leaves the
    /// runtime undisposed.
    /// </summary>
    private bool _mediaFoundationCallTimedOut;

    public DiagnosticCollector(PlatformServices services)
    {
        _services = services;
    }

    /// <summary>Builds the complete sanitized report. Never throws: a failed section is reported as such.</summary>
    public string Collect()
    {
        // The title goes in before any section so it heads the report even if every section fails.
        _report.Title("ThunderScreen diagnostic report");

        // Each `Run` opens its heading before its work, so the report's section order is exactly
        // the order of these calls.
        Run("Report", WriteHeader);
        Run("System", WriteSystem);

        GpuReport? gpu = null;
        // Assigned inside the lambda, so it stays null if the section throws and `WriteMonitors`
        // then receives null.
        Run("GPUs", () => gpu = WriteGpus());
        Run("Monitors", () => WriteMonitors(gpu));

        // Remains null when startup failed, timed out or returned nothing.
        MediaFoundationRuntime? mediaFoundation = null;
        Run(
            "Media Foundation",
            () => mediaFoundation = StartMediaFoundation());

        // Empty default lets the pairing section still run when the video section throws.
        IReadOnlyList<VideoDeviceInfo> video = [];
        Run("Video capture devices (Media Foundation)", () => video = WriteVideoDevices());

        IReadOnlyList<AudioDeviceInfo> inputs = [];
        // Only the capture pass keeps its result, because only inputs are paired with cameras; the
        // render pass's list is discarded.
        Run("Audio inputs (WASAPI capture endpoints)", () => inputs = WriteAudio(AudioFlow.Capture));
        Run("Audio outputs (WASAPI render endpoints)", () => WriteAudio(AudioFlow.Render));
        Run("Video ↔ audio pairings", () => WritePairings(video, inputs));

        Run("Privacy (camera / microphone for desktop apps)", WritePrivacy);

        // Runs after the last section that uses Media Foundation and before the log tail. A
        // runtime whose startup `HResult` failed is still disposed here.
        if (mediaFoundation is not null && !_mediaFoundationCallTimedOut)
        {
            mediaFoundation.Dispose();
        }

        Run($"Log (last {LogTailLines} lines)", WriteLogTail);

        // `SafeString` turns any failure into null, so the sanitizer may receive null for any of
        // the three values.
        DiagnosticSanitizer sanitizer = new(
            SafeString(() => Environment.UserName),
            SafeString(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
            SafeString(() => Environment.MachineName));

        // Sanitizing only at build time means the `Logger.Error` entries written by `Run` keep the
        // raw details locally.
        return _report.Build(sanitizer);
    }

    /// <summary>
    /// Renders one section. Any exception is logged in full (unsanitized, local log only) and listed in
    /// the report, and the collection continues.
    /// </summary>
    private void Run(string section, Action action)
    {
        // Writing the heading before the action means a failed section still appears, followed by
        // its issue.
        _report.Section(section);
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Diagnostic section {Section} failed ({HResult})", section, HResultFormatter.Format(exception.HResult));
            _report.AddIssue("section", exception);
        }
    }

    private void WriteHeader()
    {
        // A single `Now` read makes the local and UTC stamps describe the same instant.
        DateTimeOffset now = DateTimeOffset.Now;
        _report.Field("Generated (local)", now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
        _report.Field("Generated (UTC)", now.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        _report.Field("App version", AppInfo.InformationalVersion);
        // `?? "unknown"` covers a null path; an exception instead yields null via `SafeString`.
        _report.Field("Executable", SafeString(() => Environment.ProcessPath ?? "unknown"));
        _report.Field("Log directory", AppPaths.LogDirectory);
    }

    private void WriteSystem()
    {
        foreach ((string Name, string Value) Fact in SystemInfoReader.Read())
        {
            _report.Field(Fact.Name, Fact.Value);
        }
    }

    private MediaFoundationRuntime? StartMediaFoundation()
    {
        TimeboxResult<MediaFoundationRuntime> result = Timebox.Run(
            PlatformServices.StartMediaFoundation,
            EnumerationTimeout,
            "diag.mfstartup");

        // Covers both a `Timebox` failure (exception or timeout) and a successful call that
        // produced null.
        if (!result.Succeeded || result.Value is null)
        {
            // Or-assignment so an earlier timeout is never cleared by a later non-timeout failure.
            _mediaFoundationCallTimedOut |= result.Outcome == TimeboxOutcome.TimedOut;
            _report.AddIssue("MFStartup", result.Error ?? new InvalidOperationException("no result"));
            return null;
        }

        // The runtime is returned even when `IsStarted` is false, which keeps it eligible for
        // disposal in `Collect`.
        _report.Field("MFStartup", result.Value.IsStarted
            ? "OK"
            : "FAILED " + HResultFormatter.Format(result.Value.StartupHResult));
        return result.Value;
    }

    private VideoDeviceInfo WriteVideoDevice(int index, VideoDeviceInfo device)
    {
        // The blank line separates consecutive devices in the listing.
        _report.Line();
        _report.Line($"[{index}] {device.Name}", 1);
        _report.Field("Symbolic link", device.Id, 2);
        _report.Field("Hardware source", YesNo(device.IsHardwareSource), 2);

        TimeboxResult<ContainerIdLookup> container = Timebox.Run(
            () => _services.ContainerIdResolver.Resolve(device.Id),
            ContainerIdTimeout,
            "diag.video.container");

        if (container.Succeeded && container.Value is not null)
        {
            ContainerIdLookup lookup = container.Value;
            // Format `"B"` prints the GUID as 32 hex digits with hyphens inside braces; a null id
            // prints "not found".
            _report.Field("ContainerId", lookup.ContainerId?.ToString("B") ?? "not found", 2);
            _report.Field("ContainerId method", lookup.Method, 2);

            // Only a non-null id that `ContainerIds.IsMeaningful` rejects gets the note; a missing
            // id does not.
            if (lookup.ContainerId is { } id && !ContainerIds.IsMeaningful(id))
            {
                _report.Line("(this is the \"no physical container\" id: it never pairs)", 3);
            }

            foreach (string attempt in lookup.Details)
            {
                _report.Field("ContainerId attempt", attempt, 2);
            }

            // The `with` copy carries the resolved id and method back to the caller. The early
            // return after a format failure still returns this updated copy.
            device = device with
            {
                ContainerId = lookup.ContainerId,
                ContainerIdSource = lookup.Method,
            };
        }
        else
        {
            // On failure the device keeps whatever `ContainerId` it already had.
            _report.AddIssue($"ContainerId of '{device.Name}'", container.Error ?? new InvalidOperationException("no result"), 2);
        }

        TimeboxResult<EnumerationResult<VideoFormat>> formats = Timebox.Run(
            () => _services.VideoEnumerator.GetNativeFormats(device),
            FormatsTimeout,
            "diag.video.formats");

        if (!formats.Succeeded || formats.Value is null)
        {
            _mediaFoundationCallTimedOut |= formats.Outcome == TimeboxOutcome.TimedOut;
            Exception error = formats.Error ?? new InvalidOperationException("no result");
            // The `HResult` is classified as a video-capture enumeration error so the field shows
            // a category rather than a raw code.
            DeviceErrorCategory category = HResultMapper.Classify(error.HResult, DeviceKind.VideoCapture, DeviceOperation.Enumerate);
            _report.Field("Formats", $"could not be read ({category})", 2);
            _report.AddIssue($"formats of '{device.Name}'", error, 2);
            return device;
        }

        IReadOnlyList<VideoFormat> natives = formats.Value.Items;
        _report.Field("Native formats", natives.Count, 2);

        if (natives.Count > 0)
        {
            // Column widths 4, 8, 11, 22, 10, 13 and 7 must stay equal to the row widths below or
            // the table misaligns.
            _report.Line(string.Create(
                CultureInfo.InvariantCulture,
                $"{"#",4}  {"Subtype",-8} {"Size",-11} {"FPS",-22} {"Matrix",-10} {"Range",-13} {"PAR",-7} Usable"),
                2);

            foreach (VideoFormat format in natives)
            {
                // The raw numerator/denominator is printed beside the rate so fractional rates
                // such as 30000/1001 stay exact.
                string fps = string.Create(CultureInfo.InvariantCulture, $"{format.FrameRate} ({format.FrameRate.Numerator}/{format.FrameRate.Denominator})");
                string par = string.Create(CultureInfo.InvariantCulture, $"{format.PixelAspectNumerator}:{format.PixelAspectDenominator}");
                // Size is formatted first, then padded; for example "1920x1080" (9 chars) gets two
                // trailing spaces to reach 11.
                _report.Line(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{format.NativeIndex,4}  {VideoSubtypes.GetDisplayName(format.SubtypeGuid),-8} {$"{format.Width}x{format.Height}",-11} {fps,-22} {format.Matrix,-10} {format.Range,-13} {par,-7} {Usability(format, natives)}"),
                    2);
            }
        }

        // Issues are listed even when some formats were read, so partial enumeration stays
        // visible.
        foreach (EnumerationIssue issue in formats.Value.Issues)
        {
            _report.AddIssue(issue, 2);
        }

        // Kept in its own try so a selector failure neither loses the table already written nor
        // stops the device from being returned.
        try
        {
            VideoFormat? automatic = FormatSelector.SelectAutomatic(natives);
            _report.Field("Automatic selection", automatic?.ToString() ?? "none (no renderable format)", 2);
            _report.Field("Uncompressed NV12/YUY2", YesNo(natives.Any(f => f.Subtype is VideoSubtype.Nv12 or VideoSubtype.Yuy2)), 2);
        }
        catch (Exception exception)
        {
            _report.AddIssue("FormatSelector", exception, 2);
        }

        return device;
    }

    /// <summary>
    /// Checks in order: non-renderable gives "no", then compressed gives "decode". Only then does
    /// the MJPG heuristic run, and it needs the whole list.
    /// </summary>
    private static string Usability(VideoFormat format, IReadOnlyList<VideoFormat> all)
    {
        if (!format.IsRenderable)
        {
            return "no";
        }

        if (format.IsCompressed)
        {
            return "decode";
        }

        return FormatSelector.IsLikelyDecodedFromMjpg(format, all) ? "yes (NV12 likely decoded from MJPG)" : "yes";
    }

    private IReadOnlyList<AudioDeviceInfo> WriteAudio(AudioFlow flow)
    {
        TimeboxResult<EnumerationResult<AudioDeviceInfo>> enumeration = Timebox.Run(
            () => _services.AudioEnumerator.EnumerateDevices(flow, true),
            EnumerationTimeout,
            "diag.audio.enum");

        // A WASAPI failure here does not touch the Media Foundation timeout flag.
        if (!enumeration.Succeeded || enumeration.Value is null)
        {
            _report.AddIssue("EnumerateAudioEndPoints", enumeration.Error ?? new InvalidOperationException("no result"));
            return [];
        }

        foreach (EnumerationIssue issue in enumeration.Value.Issues)
        {
            _report.AddIssue(issue, 1);
        }

        if (enumeration.Value.Items.Count == 0)
        {
            _report.Line("No endpoints.", 1);
        }

        int index = 0;
        // Descending on a bool puts active endpoints first; `OrderByDescending` is stable, so
        // enumeration order holds within each group.
        foreach (AudioDeviceInfo device in enumeration.Value.Items.OrderByDescending(d => d.IsActive))
        {
            try
            {
                _report.Line();
                string flags = (device.IsDefault ? " [default]" : string.Empty) +
                               (device.IsDefaultCommunications ? " [default comms]" : string.Empty);
                _report.Line($"[{index++}] {device.Name}{flags}", 1);
                _report.Field("Id", device.Id, 2);
                _report.Field("State", device.State, 2);
                _report.Field("ContainerId", device.ContainerId?.ToString("B") ?? "not available", 2);

                // Inactive endpoints get only identity fields; `index` has already advanced for
                // them.
                if (!device.IsActive)
                {
                    continue;
                }

                TimeboxResult<AudioMixFormat> mixFormat = Timebox.Run(
                    () => _services.AudioEnumerator.GetMixFormat(device.Id),
                    MixFormatTimeout,
                    "diag.audio.mix");

                if (mixFormat.Succeeded && mixFormat.Value is not null)
                {
                    _report.Field("Mix format", mixFormat.Value, 2);
                }
                else
                {
                    _report.Field("Mix format", "could not be read", 2);
                    _report.AddIssue($"mix format of '{device.Name}'", mixFormat.Error ?? new InvalidOperationException("no result"), 2);
                }
            }
            catch (Exception exception)
            {
                _report.AddIssue($"audio endpoint '{device.Name}'", exception, 1);
            }
        }

        // Returns every endpoint, inactive ones included, in enumeration order rather than the
        // sorted display order.
        return enumeration.Value.Items;
    }

    private void WritePairings(IReadOnlyList<VideoDeviceInfo> video, IReadOnlyList<AudioDeviceInfo> inputs)
    {
        // With no video the pairing step is skipped entirely; an empty `inputs` list instead
        // yields "no matching audio input" per device.
        if (video.Count == 0)
        {
            _report.Line("No video devices to pair.", 1);
            return;
        }

        foreach (VideoDeviceInfo device in video)
        {
            try
            {
                DevicePairing? pairing = DevicePairer.FindPairedAudioInput(device, inputs);
                string outcome = pairing is null
                    ? "no matching audio input"
                    : $"{pairing.AudioInput.Name} (by {(pairing.Kind == PairingKind.ContainerId ? "ContainerId" : "name heuristic → \"sugerido\"")}, {pairing.AudioInput.State})";
                _report.Field(device.Name, outcome, 1);
            }
            catch (Exception exception)
            {
                _report.AddIssue($"pairing of '{device.Name}'", exception, 1);
            }
        }
    }

    private void WritePrivacy()
    {
        // The first element of each pair is the capability key passed to `PrivacyStatusReader`;
        // the second is the heading shown in the report.
        foreach ((string Capability, string Label) in new[] { ("webcam", "Camera"), ("microphone", "Microphone") })
        {
            _report.Line(Label, 1);
            foreach ((string Name, string Value) Fact in PrivacyStatusReader.Read(Capability))
            {
                _report.Field(Fact.Name, Fact.Value, 2);
            }
        }
    }

    private void WriteLogTail()
    {
        (string? file, IReadOnlyList<string> lines) = LogTailReader.ReadTail(AppPaths.LogDirectory, LogTailLines);
        _report.Field("File", file ?? "no log file found");
        foreach (string line in lines)
        {
            // The `"| "` prefix sets embedded log lines apart from report fields.
            _report.Line("| " + line);
        }
    }

    /// <summary>
    /// Swallows every exception and returns null, so header and sanitizer inputs cannot abort the
    /// report.
    /// </summary>
    private static string? SafeString(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Three-state: null gives "unknown", so an unreported flag is not shown as "no".
    /// </summary>
    private static string YesNo(bool? value) => value is null ? "unknown" : value.Value ? "yes" : "no";

    private static string FormatBytes(ulong bytes) =>
        string.Create(CultureInfo.InvariantCulture, $"{bytes / 1048576.0:0} MB");
}
