namespace ThunderScreen.Logic.Settings;

/// <summary>Persisted video-device selection and chosen format.</summary>
public sealed record VideoSettings
{
    /// <summary>
    /// Stable device id; <see cref="DeviceName"/> helps when the id is gone.
    /// </summary>
    /// <remarks>
    /// Both identifier and readable name are kept; either may be null when no device is chosen.
    /// </remarks>
    public string? DeviceId { get; init; }

    /// <summary>Display name at the time the id was saved — informational only.</summary>
    public string? DeviceName { get; init; }

    /// <summary>The chosen format.</summary>
    public FormatSettings Format { get; init; } = new();
}
