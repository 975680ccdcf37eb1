/*
 * Names device operations, with Other as the zero default value.
 */
using ThunderScreen.Logic.Audio;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Rendering;

namespace ThunderScreen.Logic.Errors;

public enum DeviceOperation
{
    Other,
    Enumerate,
    Open,
    StartStreaming,
    Streaming,
    Present
}
