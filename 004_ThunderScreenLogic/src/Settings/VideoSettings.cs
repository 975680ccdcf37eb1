namespace ThunderScreen.Logic.Settings;

public record VideoSettings
{
    /// <summary>
    /// Both identifier and readable name are kept; either may be null when no device is chosen.
    /// </summary>
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
    public FormatSettings Format { get; init; }
}
