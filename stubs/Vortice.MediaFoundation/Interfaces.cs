// Replacement for the Vortice.MediaFoundation NuGet package (not the real binding), written from
// Microsoft's documented Media Foundation interfaces; it holds only what ThunderScreen.Video calls.

using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Stream selectors of IMFSourceReader (MF_SOURCE_READER_FIRST_VIDEO_STREAM 0xFFFFFFFC and
/// MF_SOURCE_READER_ALL_STREAMS 0xFFFFFFFE), stored as int so <c>unchecked((uint)x)</c> yields the DWORD.
/// </summary>
public enum SourceReaderIndex
{
    FirstVideoStream = -4,
    AllStreams = -2,
}

/// <summary>
/// IMFMediaSource. Slots: IMFMediaEventGenerator 3-6, GetCharacteristics 7,
/// CreatePresentationDescriptor 8, Start 9, Stop 10, Pause 11, Shutdown 12.
/// </summary>
public unsafe class IMFMediaSource : ComObject
{
    internal IMFMediaSource(nint nativePtr) : base(nativePtr)
    {
    }

    /// <summary>Describes the source's streams and the native types each offers.</summary>
    public IMFPresentationDescriptor CreatePresentationDescriptor()
    {
        nint descriptor;
        new Result(((delegate* unmanaged[Stdcall]<nint, nint*, int>)(*(void***)NativePointer)[8])(
            NativePointer, &descriptor)).CheckError();
        return new IMFPresentationDescriptor(descriptor);
    }

    /// <summary>
    /// Stops the source's worker thread and frees the device; Release alone would leave both
    /// running. Throws MF_E_SHUTDOWN when it was already shut down.
    /// </summary>
    public void Shutdown()
    {
        new Result(((delegate* unmanaged[Stdcall]<nint, int>)(*(void***)NativePointer)[12])(NativePointer))
            .CheckError();
    }
}

/// <summary>
/// IMFSourceReader. Slots: GetStreamSelection 3, SetStreamSelection 4, GetNativeMediaType 5,
/// GetCurrentMediaType 6, SetCurrentMediaType 7; ReadSample 9 and Flush 10 are called by the
/// caller's own interop through <see cref="CppObject.NativePointer"/>.
/// </summary>
public unsafe class IMFSourceReader : ComObject
{
    internal IMFSourceReader(nint nativePtr) : base(nativePtr)
    {
    }

    /// <summary>Selects or deselects a stream.</summary>
    public void SetStreamSelection(SourceReaderIndex streamIndex, bool selected)
    {
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, int, int>)(*(void***)NativePointer)[4])(
            NativePointer, unchecked((uint)streamIndex), selected ? 1 : 0)).CheckError();
    }

    /// <summary>
    /// One of the source's native types. Past the last one it throws a
    /// <see cref="SharpGenException"/> with MF_E_NO_MORE_TYPES, which ends a caller's walk.
    /// </summary>
    public IMFMediaType GetNativeMediaType(SourceReaderIndex streamIndex, int mediaTypeIndex)
    {
        nint mediaType;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)(*(void***)NativePointer)[5])(
            NativePointer, unchecked((uint)streamIndex), unchecked((uint)mediaTypeIndex), &mediaType)).CheckError();
        return new IMFMediaType(mediaType);
    }

    /// <summary>The type the reader currently delivers on the stream.</summary>
    public IMFMediaType GetCurrentMediaType(SourceReaderIndex streamIndex)
    {
        nint mediaType;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)(*(void***)NativePointer)[6])(
            NativePointer, unchecked((uint)streamIndex), &mediaType)).CheckError();
        return new IMFMediaType(mediaType);
    }

    /// <summary>Requests the reader's output type; the reader inserts a decoder when needed.</summary>
    public void SetCurrentMediaType(SourceReaderIndex streamIndex, IMFMediaType mediaType)
    {
        // The second argument is reserved and must be NULL.
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, uint*, nint, int>)(*(void***)NativePointer)[7])(
            NativePointer, unchecked((uint)streamIndex), null, mediaType.NativePointer)).CheckError();
    }
}

/// <summary>
/// IMFDXGIDeviceManager. Slots: CloseDeviceHandle 3, GetVideoService 4, LockDevice 5,
/// OpenDeviceHandle 6, ResetDevice 7.
/// </summary>
public unsafe class IMFDXGIDeviceManager : ComObject
{
    /// <summary>The token MFCreateDXGIDeviceManager returned; ResetDevice must present it.</summary>
    private readonly uint _resetToken;

    internal IMFDXGIDeviceManager(nint nativePtr, uint resetToken) : base(nativePtr)
    {
        _resetToken = resetToken;
    }

    /// <summary>
    /// Binds the manager to a Direct3D 11 device (any COM wrapper of one, e.g. Vortice's
    /// ID3D11Device). Returns the HRESULT, since callers fall back to CPU buffers on failure.
    /// </summary>
    public Result ResetDevice(ComObject device)
    {
        return ((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)(*(void***)NativePointer)[7])(
            NativePointer, device.NativePointer, _resetToken);
    }
}

/// <summary>
/// IMFPresentationDescriptor. Natively it derives from IMFAttributes (slots 3-32), whose members are
/// not needed here; its own slots are GetStreamDescriptorCount 33 and GetStreamDescriptorByIndex 34.
/// </summary>
public unsafe class IMFPresentationDescriptor : ComObject
{
    internal IMFPresentationDescriptor(nint nativePtr) : base(nativePtr)
    {
    }

    /// <summary>Number of streams in the presentation; throws on failure.</summary>
    public int StreamDescriptorCount
    {
        get
        {
            uint count;
            new Result(((delegate* unmanaged[Stdcall]<nint, uint*, int>)(*(void***)NativePointer)[33])(
                NativePointer, &count)).CheckError();
            return (int)count;
        }
    }

    /// <summary>One stream's descriptor and whether the stream is selected.</summary>
    public void GetStreamDescriptorByIndex(int index, out RawBool selected, out IMFStreamDescriptor descriptor)
    {
        int isSelected;
        nint stream;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, int*, nint*, int>)(*(void***)NativePointer)[34])(
            NativePointer, unchecked((uint)index), &isSelected, &stream)).CheckError();
        selected = new RawBool(isSelected);
        descriptor = new IMFStreamDescriptor(stream);
    }
}

/// <summary>
/// IMFStreamDescriptor. Natively it derives from IMFAttributes (slots 3-32); its own slots are
/// GetStreamIdentifier 33 and GetMediaTypeHandler 34.
/// </summary>
public unsafe class IMFStreamDescriptor : ComObject
{
    internal IMFStreamDescriptor(nint nativePtr) : base(nativePtr)
    {
    }

    /// <summary>The stream's type handler; every get returns a new reference the caller disposes.</summary>
    public IMFMediaTypeHandler MediaTypeHandler
    {
        get
        {
            nint handler;
            new Result(((delegate* unmanaged[Stdcall]<nint, nint*, int>)(*(void***)NativePointer)[34])(
                NativePointer, &handler)).CheckError();
            return new IMFMediaTypeHandler(handler);
        }
    }
}

/// <summary>
/// IMFMediaTypeHandler. Slots: IsMediaTypeSupported 3, GetMediaTypeCount 4, GetMediaTypeByIndex 5,
/// SetCurrentMediaType 6, GetCurrentMediaType 7, GetMajorType 8. Every failure throws a
/// <see cref="SharpGenException"/>.
/// </summary>
public unsafe class IMFMediaTypeHandler : ComObject
{
    internal IMFMediaTypeHandler(nint nativePtr) : base(nativePtr)
    {
    }

    /// <summary>The stream's major type, e.g. MFMediaType_Video.</summary>
    public Guid MajorType
    {
        get
        {
            Guid majorType;
            new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, int>)(*(void***)NativePointer)[8])(
                NativePointer, &majorType)).CheckError();
            return majorType;
        }
    }

    /// <summary>Number of types the stream offers.</summary>
    public int MediaTypeCount
    {
        get
        {
            uint count;
            new Result(((delegate* unmanaged[Stdcall]<nint, uint*, int>)(*(void***)NativePointer)[4])(
                NativePointer, &count)).CheckError();
            return (int)count;
        }
    }

    /// <summary>One of the offered types.</summary>
    public IMFMediaType GetMediaTypeByIndex(int index)
    {
        nint mediaType;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)(*(void***)NativePointer)[5])(
            NativePointer, unchecked((uint)index), &mediaType)).CheckError();
        return new IMFMediaType(mediaType);
    }

    /// <summary>
    /// Sets the stream's current type, which decides what the device actually sends. Set-only:
    /// the callers never read it back here.
    /// </summary>
    public IMFMediaType CurrentMediaType
    {
        set
        {
            new Result(((delegate* unmanaged[Stdcall]<nint, nint, int>)(*(void***)NativePointer)[6])(
                NativePointer, value.NativePointer)).CheckError();
        }
    }
}
