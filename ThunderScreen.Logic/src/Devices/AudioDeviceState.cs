using System;

namespace ThunderScreen.Logic.Devices;

/// <summary>Windows endpoint states.</summary>
/// <remarks>
/// Values mirror the Windows endpoint state bits, so a raw state mask can be cast directly.
/// </remarks>
[Flags]
public enum AudioDeviceState
{
    Unknown = 0,
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8
}
