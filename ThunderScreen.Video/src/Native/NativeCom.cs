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

    /// <summary>IUnknown::QueryInterface (slot 0); the returned pointer owns one reference.</summary>
    public static unsafe int QueryInterface(nint unknown, Guid iid, out nint obj)
    {
        nint result;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(unknown)[0])(unknown, &iid, &result);
        obj = hr >= 0 ? result : 0;
        return hr;
    }

    /// <summary>IUnknown::AddRef (slot 1).</summary>
    public static unsafe uint AddRef(nint unknown) => ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl(unknown)[1])(unknown);

    /// <summary>IUnknown::Release (slot 2).</summary>
    public static unsafe uint Release(nint unknown) => ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl(unknown)[2])(unknown);

    /// <summary>
    /// IMFSourceReader::ReadSample (slot 9) in asynchronous mode: every out pointer must be NULL,
    /// the sample arrives in the callback's OnReadSample.
    /// </summary>
    public static unsafe int SourceReaderReadSampleAsync(nint reader, uint stream) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, uint*, uint*, long*, nint*, int>)Vtbl(reader)[9])(reader, stream, 0, null, null, null, null);

    /// <summary>IMFSourceReader::Flush (slot 10); asynchronous, completion arrives as OnFlush.</summary>
    public static unsafe int SourceReaderFlush(nint reader, uint stream) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, int>)Vtbl(reader)[10])(reader, stream);

    /// <summary>IMFAttributes::SetUnknown (slot 27); the store takes its own reference.</summary>
    public static unsafe int AttributesSetUnknown(nint attributes, Guid key, nint unknown) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, nint, int>)Vtbl(attributes)[27])(attributes, &key, unknown);

    /// <summary>IMFSample::GetBufferByIndex (slot 40); the buffer owns one reference.</summary>
    public static unsafe int SampleGetBufferByIndex(nint sample, uint index, out nint buffer)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl(sample)[40])(sample, index, &result);
        buffer = hr >= 0 ? result : 0;
        return hr;
    }

    /// <summary>IMFDXGIBuffer::GetResource (slot 3): the texture behind the buffer, one reference.</summary>
    public static unsafe int DxgiBufferGetResource(nint dxgiBuffer, Guid iid, out nint resource)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(dxgiBuffer)[3])(dxgiBuffer, &iid, &result);
        resource = hr >= 0 ? result : 0;
        return hr;
    }

    /// <summary>IMFDXGIBuffer::GetSubresourceIndex (slot 4): the texture-array slice of the frame.</summary>
    public static unsafe int DxgiBufferGetSubresourceIndex(nint dxgiBuffer, out uint index)
    {
        uint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Vtbl(dxgiBuffer)[4])(dxgiBuffer, &result);
        index = result;
        return hr;
    }

    /// <summary>IMFMediaBuffer::Lock (slot 3): the buffer's memory until BufferUnlock.</summary>
    public static unsafe int BufferLock(nint buffer, out byte* data, out uint maxLength, out uint currentLength)
    {
        byte* result = null;
        uint max = 0, current = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Vtbl(buffer)[3])(buffer, &result, &max, &current);
        data = result;
        maxLength = max;
        currentLength = current;
        return hr;
    }

    /// <summary>IMFMediaBuffer::Unlock (slot 4).</summary>
    public static unsafe int BufferUnlock(nint buffer) => ((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(buffer)[4])(buffer);

    /// <summary>IMFMediaBuffer::GetCurrentLength (slot 5); 0 when the call fails.</summary>
    public static unsafe int BufferGetCurrentLength(nint buffer, out uint length)
    {
        uint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Vtbl(buffer)[5])(buffer, &result);
        length = hr >= 0 ? result : 0;
        return hr;
    }

    /// <summary>IMF2DBuffer::Lock2D (slot 3): scan line 0 and the pitch, negative for bottom-up images.</summary>
    public static unsafe int Buffer2DLock2D(nint buffer2D, out byte* scanline0, out int pitch)
    {
        byte* result = null;
        int resultPitch = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, byte**, int*, int>)Vtbl(buffer2D)[3])(buffer2D, &result, &resultPitch);
        scanline0 = result;
        pitch = resultPitch;
        return hr;
    }

    /// <summary>IMF2DBuffer::Unlock2D (slot 4).</summary>
    public static unsafe int Buffer2DUnlock2D(nint buffer2D) => ((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(buffer2D)[4])(buffer2D);
}
