using System;
using System.Collections.Generic;
using System.Text.Json;
using ThunderScreen.Logic.Audio;

namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Round-trip the settings document to JSON text.
/// </summary>
public static class AppSettingsSerializer
{
    /// <summary>
    /// Output comes from the source-generated AppSettingsJsonContext, so only types registered
    /// there can be written; Deserialize reads the same contract back.
    /// </summary>
    public static string Serialize(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return JsonSerializer.Serialize(settings, AppSettingsJsonContext.Default.AppSettings);
    }

    /// <summary>Parse and normalise a settings document.</summary>
    public static AppSettings Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // A literal "null" document deserializes to null rather than throwing, so it is turned
        // into a JsonException here, letting the store's catch treat it like any other corrupt
        // file.
        var settings = JsonSerializer.Deserialize(json, AppSettingsJsonContext.Default.AppSettings)
            ?? throw new JsonException("Settings file is empty or null.");
        return Normalize(settings);
    }

    /// <summary>
    /// Bring loaded values back inside their documented ranges: a settings
    /// file from a future/edited build must not store an out-of-range audio offset.
    /// </summary>
    public static AppSettings Normalize(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Sections missing from older or hand-edited files come back as null; substituting
        // defaults means callers never have to null-check a section.
        var video = settings.Video ?? new VideoSettings();
        var audio = settings.Audio ?? new AudioSettings();
        var hotkeys = settings.Hotkeys ?? new HotkeySettings();
        var display = settings.Display ?? new DisplaySettings();
        var app = settings.App ?? new AppBehaviorSettings();

        var normalized = new Dictionary<string, int>();
        // A null map is read as empty, so the result then has no "default" entry, and AvOffsetFor
        // still returns 0 for every output. Example: {"hdmi": 450} is stored as {"hdmi": 300}.
        foreach (var (outputId, offset) in audio.AvOffsetMsByOutput ?? new Dictionary<string, int>())
        {
            normalized[outputId] = Math.Clamp(offset, -300, 300);
        }

        // An unknown/removed action name must not silently default to
        // a no-op binding (that would make the hotkey unusable forever).
        KeyBinding toggle;
        // A binding is kept only when its key passes KeyBinding.IsAllowed and its name is not
        // blank; anything else falls back to the default so the toggle is never left unbound.
        if (hotkeys.ToggleFullscreen is { } binding && KeyBinding.IsAllowed(binding.VirtualKey) &&
            !string.IsNullOrWhiteSpace(binding.Name))
        {
            toggle = binding;
        }
        else
        {
            toggle = KeyBinding.DefaultFullscreen;
        }

        // Version is always written as 1, so a file loaded with any other value is saved back as
        // version 1.
        return settings with
        {
            Version = AppSettings.CurrentVersion,
            Video = video,
            Audio = audio with
            {
                Volume = double.IsFinite(audio.Volume) ? Math.Clamp(audio.Volume, 0.0, 1.0) : 0.8,
                GainDb = double.IsFinite(audio.GainDb)
                    ? Math.Clamp(audio.GainDb, 0.0, 12.0)
                    : 0.0,
                Balance = double.IsFinite(audio.Balance) ? Math.Clamp(audio.Balance, -1.0, 1.0) : 0.0,
                BufferProfile = Enum.IsDefined(audio.BufferProfile)
                    ? audio.BufferProfile
                    : AudioBufferProfile.Normal,
                AvOffsetMsByOutput = normalized,
            },
            Display = display,
            App = app,
            Hotkeys = hotkeys with { ToggleFullscreen = toggle },
        };
    }
}
