using System.Runtime.InteropServices;
namespace ThunderScreen.Video.Native;

/// <summary>
/// Direct calls through COM vtables for the handful of Media Foundation and DXGI interfaces
/// Vortice does not expose (or exposes without the lifetime ownership needed here).
///
/// Each helper reads the interface's method pointer straight from the vtable and calls it
/// through a typed function pointer. The vtable layout is stable: COM objects cannot change
/// their method order.
/// </summary>
internal static class NativeCom
{
    public static readonly Guid IidIUnknown = new("00000000-0000-0000-c000-000000000046");

    public static readonly Guid IidIAgileObject = new("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90");

    public static readonly Guid IidIMFSourceReaderCallback = new("deec8d99-fa1d-4d82-84c2-2c8969944867");

    public static readonly Guid IidIMF2DBuffer = new("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb");

    public static readonly Guid IidIMFDXGIBuffer = new("e7174cfa-1c9e-48b1-8866-626226bfc258");

    public static readonly Guid IidID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    /// <summary>
    /// Sentinel stream indices of the source reader for the first video stream and for all streams.
    /// </summary>
    public const uint MfSourceReaderFirstVideoStream = 0xFFFF_FFFC;

    public const uint MfSourceReaderAllStreams = 0xFFFF_FFFE;

    // the vtable of an interface pointer
    private static unsafe void** Vtbl(nint p) => *(void***)p;
}
