/*
 * Tests the settings layer. JsonSettingsStore saves AppSettings to a JSON file and loads it back,
 * each test using its own temp folder. A missing file loads defaults. A corrupt file loads
 * defaults and is renamed aside. AppSettingsSerializer clamps values and replaces bad key
 * bindings. AudioSettings keeps A/V offsets per output id. FormatSettings.ToRequest yields a
 * manual request only for a complete manual format.
 */
using ThunderScreen.Logic.Audio;
using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Settings;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance keeps tests that run in parallel from sharing a settings
    /// file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ts-settings-" + Guid.NewGuid().ToString("N"));

    private string SettingsPath => Path.Combine(_dir, "settings.json");

    public void Dispose()
    {
        // Some tests never create the folder, so it is deleted only if it exists.
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, recursive: true);
        }
    }

    [Fact]
    public void Store_SavesChangedSettingsAndLoadsThemBackEqual()
    {
        // Every section differs from its default, so a field lost in the round trip would fail an
        // assertion. Offsets are stored for one output id and for the null default output.
        var saved = new AppSettings
        {
            Video = new VideoSettings
            {
                DeviceId = @"\\?\usb#vid_1234",
                DeviceName = "Cam Link 4K",
                Format = new FormatSettings
                {
                    Mode = FormatMode.Manual, Width = 1920, Height = 1080,
                    FpsNumerator = 60000, FpsDenominator = 1001, Subtype = VideoSubtype.Yuy2,
                },
            },
            Audio = new AudioSettings { InputId = "in-1", InputName = "HDMI In", OutputId = "out-2", OutputName = "Speakers", Mono = true }
                .WithAvOffset("out-2", -120).WithAvOffset(null, 40),
            Display = new DisplaySettings
            {
                MonitorDeviceName = @"\\.\DISPLAY2", Scaling = ScalingMode.PixelExact, PresentMode = PresentMode.LowLatency,
                StartFullscreen = false, ColorRange = ColorRangeSetting.Full, ColorMatrix = ColorMatrixSetting.Bt601,
            },
            Hotkeys = new HotkeySettings { ToggleFullscreen = new KeyBinding(0x46, "F") },
            App = new AppBehaviorSettings { AutoStartProjection = true, ShowStatsOnStart = true },
        };

        // A second store instance reads from disk, not from anything the first one holds.
        new JsonSettingsStore(SettingsPath).Save(saved);
        var loaded = new JsonSettingsStore(SettingsPath).Load();

        Assert.Equal(saved.Video, loaded.Video);
        Assert.Equal(saved.Display, loaded.Display);
        Assert.Equal(saved.Hotkeys, loaded.Hotkeys);
        Assert.Equal(saved.App, loaded.App);
        Assert.Equal(saved.Audio.AvOffsetMsByOutput, loaded.Audio.AvOffsetMsByOutput);
        // The offset map was already compared element by element. Copying the saved map in lets
        // record equality check only the other audio fields.
        Assert.Equal(saved.Audio, loaded.Audio with { AvOffsetMsByOutput = saved.Audio.AvOffsetMsByOutput });
        Assert.Equal(-120, loaded.Audio.AvOffsetFor("out-2"));
        Assert.Equal(40, loaded.Audio.AvOffsetFor(null));
        // Saving goes through a .tmp file, which must not be left behind.
        Assert.False(File.Exists(SettingsPath + ".tmp"));
    }

    [Fact]
    public void Store_MissingFileGivesDefaults()
    {
        // Comparing serialized text checks the whole settings tree against defaults. Loading a
        // missing file does not create it.
        var loaded = new JsonSettingsStore(SettingsPath).Load();

        Assert.Equal(AppSettingsSerializer.Serialize(new AppSettings()), AppSettingsSerializer.Serialize(loaded));
        Assert.False(File.Exists(SettingsPath));
    }

    [Fact]
    public void Store_CorruptFileGivesDefaultsAndIsSetAsideNotErased()
    {
        // The broken JSON must be moved to settings.bad.json with its bytes unchanged, and the log
        // callback must get a message mentioning "corrupt". The callback's second argument is
        // ignored here.
        Directory.CreateDirectory(_dir);
        File.WriteAllText(SettingsPath, "{ \"video\": [broken");
        var logged = new List<string>();

        var loaded = new JsonSettingsStore(SettingsPath, (message, _) => logged.Add(message)).Load();

        Assert.Equal(AppSettingsSerializer.Serialize(new AppSettings()), AppSettingsSerializer.Serialize(loaded));
        Assert.False(File.Exists(SettingsPath));
        Assert.Equal("{ \"video\": [broken", File.ReadAllText(Path.Combine(_dir, "settings.bad.json")));
        Assert.Contains(logged, m => m.Contains("corrupt", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Deserialize_BringsOutOfRangeValuesBackAndReplacesAnUnbindableKey()
    {
        // Offsets clamp to ±300 ms, gainDb to 12 and balance to −1. Key 27 (Esc) cannot be bound,
        // so the default fullscreen binding replaces it. The missing display section still loads
        // as a non-null object.
        const string json = """
            { "audio": { "avOffsetMsByOutput": { "hdmi": 450, "usb": -999 }, "gainDb": 30, "balance": -4 },
              "hotkeys": { "toggleFullscreen": { "virtualKey": 27, "name": "Esc" } } }
            """;

        var settings = AppSettingsSerializer.Deserialize(json);

        Assert.Equal(300, settings.Audio.AvOffsetFor("hdmi"));
        Assert.Equal(-300, settings.Audio.AvOffsetFor("usb"));
        Assert.Equal(12, settings.Audio.GainDb);
        Assert.Equal(-1, settings.Audio.Balance);
        Assert.Equal(KeyBinding.DefaultFullscreen, settings.Hotkeys.ToggleFullscreen);
        Assert.NotNull(settings.Display);
    }

    [Fact]
    public void WithAvOffset_ClampsPerOutputAndLeavesOtherOutputsAndTheOriginal()
    {
        // WithAvOffset returns a new settings object and clamps to ±300. A null output id and
        // DefaultOutputKey name the same entry. An unknown output reads 0, and the original is
        // left unchanged.
        var original = new AudioSettings().WithAvOffset("hdmi", 25);

        var changed = original.WithAvOffset("usb", 500).WithAvOffset(null, -500);

        Assert.Equal(300, changed.AvOffsetFor("usb"));
        Assert.Equal(-300, changed.AvOffsetFor(null));
        Assert.Equal(-300, changed.AvOffsetFor(AudioSettings.DefaultOutputKey));
        Assert.Equal(25, changed.AvOffsetFor("hdmi"));
        Assert.Equal(0, changed.AvOffsetFor("unknown"));
        Assert.Equal(0, original.AvOffsetFor("usb"));
        Assert.Equal(0, original.AvOffsetFor(null));
    }

    [Fact]
    public void ToRequest_IsAutomaticUnlessACompleteManualFormatIsStored()
    {
        // The request is manual only when Mode is Manual and both sizes are positive; otherwise
        // the shared FormatRequest.Automatic instance comes back. With no denominator set, the
        // rate still comes out as a whole 50 fps.
        var manual = new FormatSettings
        {
            Mode = FormatMode.Manual, Width = 1280, Height = 720, FpsNumerator = 50, Subtype = VideoSubtype.Nv12,
        };

        Assert.Same(FormatRequest.Automatic, new FormatSettings { Width = 1280, Height = 720, FpsNumerator = 50 }.ToRequest());
        Assert.Same(FormatRequest.Automatic, (manual with { Height = 0 }).ToRequest());
        Assert.Same(FormatRequest.Automatic, (manual with { Width = -1 }).ToRequest());
        Assert.Equal(
            FormatRequest.ManualFormat(1280, 720, FrameRate.FromInteger(50), VideoSubtype.Nv12),
            manual.ToRequest());
    }
}
