using System.Globalization;

namespace ThunderScreen.Logic.Devices;

/// <summary>
/// Values mirror the Windows data-flow values; a capture endpoint is an input, a render endpoint an output.
/// </summary>
public enum AudioFlow
{
    Render = 0,
    Capture = 1
}

/// <summary>Immutable MMDevice endpoint identification and classification.</summary>
public sealed record AudioDeviceInfo(
    string Id,
    string Name,
    AudioFlow Flow,
    AudioDeviceState State)
{
    public Guid? ContainerId { get; init; }

    public bool IsDefault { get; init; }

    public bool IsDefaultCommunications { get; init; }

    /// <summary>
    /// Uses HasFlag so a state combining Active with other bits still counts as active.
    /// </summary>
    public bool IsActive => State.HasFlag(AudioDeviceState.Active);
}

/// <summary>Immutable WASAPI mix-format classification.</summary>
public sealed record AudioMixFormat(
    int SampleRate,
    int Channels,
    int BitsPerSample,
    string Encoding)
{
    public override string ToString()
    {
        // Invariant culture keeps the rate free of group separators, e.g. "48000 Hz · 2 ch ·
        // 32-bit float".
        return string.Create(CultureInfo.InvariantCulture,
            $"{SampleRate} Hz · {Channels} ch · {BitsPerSample}-bit {Encoding}");
    }
}
