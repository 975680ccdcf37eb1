namespace ThunderScreen.App.ViewModels;

/// <summary>
/// What the status line is reporting. Color is derived from this rather than
/// stored as brushes, so a failure can never arrive already colored Ready and
/// the tone survives a theme switch by being recomputed.
/// </summary>
public enum StatusKind
{
    /// <summary>
    /// Ready is the default value, so an unset status reads as Ready.
    /// </summary>
    Ready,
    Busy,
    Ok,
    Warning,
    Error,
}
