namespace ThunderScreen.App.ViewModels;

/// <summary>
/// The one thing the user can do about an error, if anything. Carried as data so
/// the view stays free of device knowledge and the same error text reaches every
/// surface that shows it.
/// </summary>
public enum ErrorAction
{
    /// <summary>
    /// None is the default, meaning no action is offered.
    /// </summary>
    None,
    OpenCameraPrivacy,
    OpenMicPrivacy,
    Retry,
}
