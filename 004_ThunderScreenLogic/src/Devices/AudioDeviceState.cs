using System;

namespace ThunderScreen.Logic.Devices;

/// <summary>Состояния конечной точки Windows.</summary>
[Flags]
public enum AudioDeviceState
{
    Unknown = 0,
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8
}
