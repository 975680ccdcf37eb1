// Replacement for the Vortice.MediaFoundation NuGet package (not the real binding), written from
// Microsoft's documented Media Foundation functions; it holds only what ThunderScreen.Video calls.

using System.Runtime.InteropServices;
using SharpGen.Runtime;

// The Media Foundation DLLs are system DLLs; never let a copy beside the program be loaded instead.
[assembly: DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

namespace Vortice.MediaFoundation;

/// <summary>
/// The Media Foundation entry points of mfplat.dll, mf.dll and mfreadwrite.dll. Each creator
/// throws a <see cref="SharpGenException"/> carrying the failing HRESULT, so callers can map it.
/// </summary>
public static unsafe partial class MediaFactory
{
    /// <summary>MF_VERSION: MF_SDK_VERSION 0x0002 in the high word, MF_API_VERSION 0x0070 in the low.</summary>
    private const uint MfVersion = 0x00020070;

    /// <summary>
    /// Starts Media Foundation (MFSTARTUP_LITE when <paramref name="useLite"/>, else MFSTARTUP_FULL).
    /// Returns the HRESULT instead of throwing, because a failed startup is a state, not an error.
    /// </summary>
    public static Result MFStartup(bool useLite) => NativeStartup(MfVersion, useLite ? 1u : 0u);

    /// <summary>Shuts Media Foundation down; returns the HRESULT instead of throwing.</summary>
    public static Result MFShutdown() => NativeShutdown();

    /// <summary>Creates an empty attribute store sized for <paramref name="initialSize"/> items.</summary>
    public static IMFAttributes MFCreateAttributes(uint initialSize)
    {
        new Result(NativeCreateAttributes(out nint attributes, initialSize)).CheckError();
        return new IMFAttributes(attributes);
    }

    /// <summary>
    /// Lists the device sources matching <paramref name="attributes"/>; the collection owns the
    /// returned CoTaskMem array and one reference per activate.
    /// </summary>
    public static IMFActivateCollection MFEnumDeviceSources(IMFAttributes attributes)
    {
        nint* array;
        uint count;
        new Result(NativeEnumDeviceSources(attributes.NativePointer, &array, &count)).CheckError();
        return new IMFActivateCollection(array, count);
    }

    /// <summary>Opens the device source described by <paramref name="attributes"/>.</summary>
    public static IMFMediaSource MFCreateDeviceSource(IMFAttributes attributes)
    {
        new Result(NativeCreateDeviceSource(attributes.NativePointer, out nint source)).CheckError();
        return new IMFMediaSource(source);
    }

    /// <summary>Creates a source reader over <paramref name="mediaSource"/>; attributes are optional.</summary>
    public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource mediaSource,
        IMFAttributes? attributes)
    {
        new Result(NativeCreateSourceReaderFromMediaSource(mediaSource.NativePointer,
            attributes?.NativePointer ?? 0, out nint reader)).CheckError();
        return new IMFSourceReader(reader);
    }

    /// <summary>Creates an empty media type.</summary>
    public static IMFMediaType MFCreateMediaType()
    {
        new Result(NativeCreateMediaType(out nint mediaType)).CheckError();
        return new IMFMediaType(mediaType);
    }

    /// <summary>
    /// Creates a DXGI device manager; the reset token it hands out is kept in the wrapper, since
    /// ResetDevice needs it.
    /// </summary>
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        new Result(NativeCreateDXGIDeviceManager(out uint resetToken, out nint manager)).CheckError();
        return new IMFDXGIDeviceManager(manager, resetToken);
    }

    [LibraryImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static partial int NativeStartup(uint version, uint flags);

    [LibraryImport("mfplat.dll", EntryPoint = "MFShutdown")]
    private static partial int NativeShutdown();

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateAttributes")]
    private static partial int NativeCreateAttributes(out nint attributes, uint initialSize);

    [LibraryImport("mf.dll", EntryPoint = "MFEnumDeviceSources")]
    private static partial int NativeEnumDeviceSources(nint attributes, nint** activates, uint* count);

    [LibraryImport("mf.dll", EntryPoint = "MFCreateDeviceSource")]
    private static partial int NativeCreateDeviceSource(nint attributes, out nint source);

    [LibraryImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromMediaSource")]
    private static partial int NativeCreateSourceReaderFromMediaSource(nint mediaSource, nint attributes,
        out nint reader);

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    private static partial int NativeCreateMediaType(out nint mediaType);

    [LibraryImport("mfplat.dll", EntryPoint = "MFCreateDXGIDeviceManager")]
    private static partial int NativeCreateDXGIDeviceManager(out uint resetToken, out nint manager);
}
