// Replacement for the Vortice.MediaFoundation NuGet package (not the real binding), written from
// Microsoft's documented Media Foundation interfaces; it holds only what ThunderScreen.Video calls.

using System.Collections;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// IMFAttributes: a key/value store, the base of media types and activates. The getters return
/// the HRESULT, because a missing key (MF_E_ATTRIBUTENOTFOUND) is an ordinary answer; the setters
/// throw. Slots follow IUnknown (0-2): GetUINT32 7, GetUINT64 8, GetGUID 10,
/// GetAllocatedString 13, SetUINT32 21, SetUINT64 22, SetGUID 24, SetString 25, SetUnknown 27.
/// </summary>
public unsafe class IMFAttributes : ComObject
{
    internal IMFAttributes(nint nativePtr) : base(nativePtr)
    {
    }

    /// <summary>Reads a UINT32 item; a missing key gives a failed result, not a throw.</summary>
    public Result GetUInt32(Guid key, out uint value)
    {
        uint read;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)(*(void***)NativePointer)[7])(
            NativePointer, &key, &read);
        value = read;
        return hr;
    }

    /// <summary>Reads a UINT64 item (packed pairs such as frame size); a missing key is not a throw.</summary>
    public Result GetUInt64(Guid key, out ulong value)
    {
        ulong read;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)(*(void***)NativePointer)[8])(
            NativePointer, &key, &read);
        value = read;
        return hr;
    }

    /// <summary>Reads a GUID item; a missing key is not a throw.</summary>
    public Result GetGUID(Guid key, out Guid value)
    {
        Guid read;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)(*(void***)NativePointer)[10])(
            NativePointer, &key, &read);
        value = read;
        return hr;
    }

    /// <summary>
    /// Reads a string item. Throws when the key is missing, since a string has no failure value;
    /// the CoTaskMem buffer Media Foundation allocates is freed here.
    /// </summary>
    public string GetAllocatedString(Guid key)
    {
        char* text;
        uint length;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)(*(void***)NativePointer)[13])(
            NativePointer, &key, &text, &length)).CheckError();
        try
        {
            return new string(text, 0, (int)length);
        }
        finally
        {
            Marshal.FreeCoTaskMem((nint)text);
        }
    }

    /// <summary>Stores a GUID item (SetGUID).</summary>
    public void Set(Guid key, Guid value)
    {
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)(*(void***)NativePointer)[24])(
            NativePointer, &key, &value)).CheckError();
    }

    /// <summary>Stores a string item (SetString); Media Foundation copies the text.</summary>
    public void Set(Guid key, string value)
    {
        fixed (char* text = value)
        {
            new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, char*, int>)(*(void***)NativePointer)[25])(
                NativePointer, &key, text)).CheckError();
        }
    }

    /// <summary>Stores a UINT32 item (SetUINT32), e.g. a boolean flag.</summary>
    public void Set(Guid key, uint value)
    {
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)(*(void***)NativePointer)[21])(
            NativePointer, &key, value)).CheckError();
    }

    /// <summary>Stores a UINT64 item (SetUINT64), e.g. a packed frame size or rate.</summary>
    public void Set(Guid key, ulong value)
    {
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)(*(void***)NativePointer)[22])(
            NativePointer, &key, value)).CheckError();
    }

    /// <summary>Stores a COM object (SetUnknown); the store takes its own reference.</summary>
    public void Set(Guid key, IUnknown value)
    {
        nint unknown = MarshallingHelpers.ToCallbackPtr<IUnknown>(value);
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, nint, int>)(*(void***)NativePointer)[27])(
            NativePointer, &key, unknown)).CheckError();
    }
}

/// <summary>
/// IMFMediaType. Only its inherited IMFAttributes members are used, so its own slots (33-37) are
/// not bound.
/// </summary>
public class IMFMediaType : IMFAttributes
{
    internal IMFMediaType(nint nativePtr) : base(nativePtr)
    {
    }
}

/// <summary>
/// IMFActivate, as handed out by MFEnumDeviceSources. Only its attributes are read; the device is
/// opened through MFCreateDeviceSource, so ActivateObject (slot 33) is not bound.
/// </summary>
public class IMFActivate : IMFAttributes
{
    internal IMFActivate(nint nativePtr) : base(nativePtr)
    {
    }
}

/// <summary>
/// The array MFEnumDeviceSources returns. It owns one reference per activate and the CoTaskMem
/// array itself, so callers dispose the collection rather than its items.
/// </summary>
public sealed unsafe class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly IMFActivate[] _items;
    private nint* _array;

    internal IMFActivateCollection(nint* array, uint count)
    {
        _array = array;
        _items = new IMFActivate[count];
        for (int i = 0; i < _items.Length; i++)
        {
            _items[i] = new IMFActivate(array[i]);
        }
    }

    /// <inheritdoc />
    public IEnumerator<IMFActivate> GetEnumerator() => ((IEnumerable<IMFActivate>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Releases every activate, then frees the array; a second call does nothing.</summary>
    public void Dispose()
    {
        if (_array == null)
        {
            return;
        }

        foreach (IMFActivate activate in _items)
        {
            activate.Dispose();
        }

        Marshal.FreeCoTaskMem((nint)_array);
        _array = null;
    }
}
