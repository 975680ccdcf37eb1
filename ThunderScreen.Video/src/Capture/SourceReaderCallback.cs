/*
 * Builds a COM-callable object by hand: an unmanaged block holding a pointer to one shared vtable,
 * a reference count and a GCHandle to the managed sink. Read-sample and flush calls arriving
 * through the vtable reach the sink through that handle, and stream events are dropped. Whichever
 * release takes the count to zero frees the handle and the block.
 */
using System.Runtime.InteropServices;
using ThunderScreen.Logic.Errors;
using ThunderScreen.Video.Native;

namespace ThunderScreen.Video.Capture;

/// <summary>
/// Hand-rolled callback implementing <c>IMFSourceReaderCallback</c> as an unmanaged
/// COM vtable. <c>OnReadSample</c>/<c>OnFlush</c>/<c>OnEvent</c> must never throw
/// across the boundary; they forward to an <see cref="ISourceReaderSink"/>.
/// </summary>
internal sealed partial class SourceReaderCallback : IDisposable
{
    /// <summary>
    /// Block address, or 0 once Dispose has given up this wrapper's reference.
    /// </summary>
    private nint _pointer;

    public unsafe SourceReaderCallback(ISourceReaderSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var obj = (NativeObject*)NativeMemory.AllocZeroed((nuint)sizeof(NativeObject));
        obj->VTable = VTable;
        // This initial reference belongs to the wrapper and is dropped by Dispose; native code
        // adds its own through AddRef or QueryInterface.
        obj->RefCount = 1;
        // A normal GCHandle keeps the sink reachable while native code can still call in;
        // ReleaseCore frees it.
        obj->Sink = GCHandle.ToIntPtr(GCHandle.Alloc(sink));
        _pointer = (nint)obj;
    }

    public nint Pointer => _pointer;

    public unsafe void Dispose()
    {
        // Exchange lets only the first Dispose see a nonzero pointer, so the wrapper's reference
        // is released once.
        nint p = Interlocked.Exchange(ref _pointer, 0);
        if (p != 0)
        {
            ReleaseCore((NativeObject*)p);
        }
    }

    [UnmanagedCallersOnly]
    private static unsafe int QueryInterface(NativeObject* self, Guid* iid, void** result)
    {
        if (result == null)
        {
            return HResults.E_POINTER;
        }

        if (*iid == NativeCom.IidIUnknown || *iid == NativeCom.IidIMFSourceReaderCallback || *iid == NativeCom.IidIAgileObject)
        {
            Interlocked.Increment(ref self->RefCount);
            *result = self;
            return 0;
        }

        *result = null;
        return HResults.E_NOINTERFACE;
    }

    [UnmanagedCallersOnly]
    private static unsafe uint AddRef(NativeObject* self) => (uint)Interlocked.Increment(ref self->RefCount);

    [UnmanagedCallersOnly]
    private static unsafe uint ReleaseNative(NativeObject* self) => ReleaseCore(self);

    /// <summary>
    /// Shared by the native Release slot and Dispose, so native and managed references are counted
    /// together.
    /// </summary>
    private static unsafe uint ReleaseCore(NativeObject* self)
    {
        int count = Interlocked.Decrement(ref self->RefCount);
        if (count == 0)
        {
            var handle = GCHandle.FromIntPtr(self->Sink);
            if (handle.IsAllocated)
            {
                handle.Free();
            }

            NativeMemory.Free(self);
        }

        return (uint)Math.Max(0, count);
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnReadSample(NativeObject* self, int hresult, uint streamIndex, uint flags, long timestamp, nint sample)
    {
        // An exception escaping an UnmanagedCallersOnly method ends the process, so every
        // exception is caught and 0 is returned.
        try
        {
            var handle = GCHandle.FromIntPtr(self->Sink);
            if (handle.Target is ISourceReaderSink sink)
            {
                // The stream index is not passed on; the sink gets only the status, flags,
                // timestamp and sample pointer.
                sink.OnReadSample(hresult, flags, timestamp, sample);
            }
        }
        catch
        {
        }

        return 0;
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnFlush(NativeObject* self, uint streamIndex)
    {
        try
        {
            var handle = GCHandle.FromIntPtr(self->Sink);
            if (handle.Target is ISourceReaderSink sink)
            {
                sink.OnFlush();
            }
        }
        catch
        {
        }

        return 0;
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnEvent(NativeObject* self, uint streamIndex, nint mediaEvent)
    {
        // Stream events are ignored.
        return 0;
    }

    /// <summary>
    /// The vtable pointer must stay the first field, because COM callers find the methods through
    /// the object's first pointer-sized word.
    /// </summary>
    private struct NativeObject
    {
        public unsafe void** VTable;
        public int RefCount;
        public nint Sink;
    }

    private static readonly unsafe void** VTable = CreateVTable();

    /// <summary>
    /// The IMFSourceReaderCallback vtable, in interface order (IUnknown, then OnReadSample,
    /// OnFlush, OnEvent). It is shared by every instance and never freed, since native code may
    /// call through it until the process ends.
    /// </summary>
    private static unsafe void** CreateVTable()
    {
        var table = (void**)NativeMemory.Alloc(6, (nuint)sizeof(void*));
        // Each entry takes NativeObject* first, matching the interface pointer that native callers
        // pass as the implicit this.
        table[0] = (delegate* unmanaged<NativeObject*, Guid*, void**, int>)&QueryInterface;
        table[1] = (delegate* unmanaged<NativeObject*, uint>)&AddRef;
        table[2] = (delegate* unmanaged<NativeObject*, uint>)&ReleaseNative;
        table[3] = (delegate* unmanaged<NativeObject*, int, uint, uint, long, nint, int>)&OnReadSample;
        table[4] = (delegate* unmanaged<NativeObject*, uint, int>)&OnFlush;
        table[5] = (delegate* unmanaged<NativeObject*, uint, nint, int>)&OnEvent;
        return table;
    }
}
