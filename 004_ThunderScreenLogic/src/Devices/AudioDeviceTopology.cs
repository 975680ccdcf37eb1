namespace ThunderScreen.Logic.Devices;

/// <summary>
/// Input is the first member and so the default value.
/// </summary>
public enum AudioFlow
{
    Input,
    Output
}

public enum PairingKind
{
    ContainerId,
    NameHeuristic
}
