using System.Collections.Generic;
using ThunderScreen.Logic.Audio;

namespace ThunderScreen.Logic.Settings;

public record AudioSettings
{
    public string? InputId { get; init; }
    public string? InputName { get; init; }
    public bool InputFollowsVideo { get; init; }
    public string? OutputId { get; init; }
    public string? OutputName { get; init; }
    /// <summary>
    /// Volume, gain in decibels and balance are stored separately, so muting never overwrites the
    /// saved volume.
    /// </summary>
    public double Volume { get; init; }
    public bool Muted { get; init; }
    public double GainDb { get; init; }
    public double Balance { get; init; }
    public bool Mono { get; init; }
    public AudioBufferProfile BufferProfile { get; init; }
    /// <summary>
    /// Keyed by output, so each audio output keeps its own sync offset in whole milliseconds; enums
    /// here are written as names, not numbers.
    /// </summary>
    public Dictionary<string, int> AvOffsetMsByOutput { get; init; }
}
