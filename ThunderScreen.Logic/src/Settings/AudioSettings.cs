using System;
using System.Collections.Generic;
using ThunderScreen.Logic.Audio;

namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Audio device + behaviour settings. Device IDs are persisted
/// and re-matched by ID **and** friendly name at startup; unavailable devices degrade
/// to the default.
/// </summary>
public sealed record AudioSettings
{
    /// <summary>
    /// Key used when no output id is known, so a null id and the default output share one offset
    /// entry.
    /// </summary>
    public const string DefaultOutputKey = "default";

    /// <summary>Capture device id; null = derive from the video input (follow-video default).</summary>
    public string? InputId { get; init; }

    /// <summary>Friendly name of the selected input (for fallback matching by name).</summary>
    public string? InputName { get; init; }

    /// <summary>
    /// Default: route capture audio from the input that is connected to the current
    /// video input (or only input).
    /// </summary>
    public bool InputFollowsVideo { get; init; } = true;

    /// <summary>Playback device id; null = default output.</summary>
    public string? OutputId { get; init; }

    /// <summary>Friendly name of the selected output (for fallback matching by name).</summary>
    public string? OutputName { get; init; }

    /// <summary>Legacy session volume scalar; retained only to preserve older files.</summary>
    /// <remarks>
    /// Volume, gain in decibels and balance are stored separately, so muting never overwrites the
    /// saved volume.
    /// </remarks>
    public double Volume { get; init; } = 0.8;

    /// <summary>
    /// Legacy session mute flag; retained only to preserve older files and avoid
    /// rewriting mute state into the pass-through DSP gain.
    /// </summary>
    public bool Muted { get; init; }

    /// <summary>DSP gain in dB applied to PCM before the ring. Clamped to 0–12 dB on load; no auto-gain.</summary>
    public double GainDb { get; init; }

    /// <summary>Stereo balance: −1 = left, 0 = center, +1 = right, applied in DSP.</summary>
    public double Balance { get; init; }

    /// <summary>Mono mix toggle in DSP after balance when enabled.</summary>
    public bool Mono { get; init; }

    /// <summary>Capture-to-render buffer profile.</summary>
    public AudioBufferProfile BufferProfile { get; init; } =
        AudioBufferProfile.Normal;

    /// <summary>A/V offset in ms, stored per output device id (clamped ±300).</summary>
    /// <remarks>
    /// Keyed by output, so each audio output keeps its own sync offset in whole milliseconds; enums
    /// here are written as names, not numbers.
    /// </remarks>
    public Dictionary<string, int> AvOffsetMsByOutput { get; init; } =
        new() { [DefaultOutputKey] = 0 };

    /// <summary>Offset for an output; 0 when unknown.</summary>
    public int AvOffsetFor(string? outputId)
        => AvOffsetMsByOutput.TryGetValue(outputId ?? DefaultOutputKey, out var v) ? v : 0;

    /// <summary>Copy with an offset recorded for <paramref name="outputId"/> (clamped ±300 ms).</summary>
    public AudioSettings WithAvOffset(string? outputId, int ms)
    {
        // The map is copied rather than edited in place, because records share the dictionary
        // reference and other copies of these settings would otherwise change too.
        var map = new Dictionary<string, int>(AvOffsetMsByOutput)
        {
            [outputId ?? DefaultOutputKey] = Math.Clamp(ms, -300, 300),
        };
        // Example: WithAvOffset(null, -500) stores -300 under "default" and leaves other outputs
        // as they were.
        return this with { AvOffsetMsByOutput = map };
    }
}
