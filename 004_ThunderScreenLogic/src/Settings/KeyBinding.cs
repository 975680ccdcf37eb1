namespace ThunderScreen.Logic.Settings;

/// <summary>
/// Pairs a virtual-key code with a display name; the name is stored alongside so it can be shown
/// without converting the code.
/// </summary>
public record KeyBinding(
    int VirtualKey,
    string Name
);
