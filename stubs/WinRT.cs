// Stand-in for the COM and WinRT interop layer off Windows (the WinRT namespace of the Windows SDK
// projection): objects of the stand-in host reach native code and come back through pointers that
// ComWrappers makes, so a pointer always leads to the same managed object.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;

namespace WinRT;

/// <summary>
/// A COM object of the stand-in host. Every interface asked of it is the object itself, as the
/// stand-ins implement the interfaces they hand out; as in COM, each one adds a reference that its
/// Dispose takes back, and the object is released with the last one.
/// </summary>
public class ComStandIn : IDisposable
{
    nint pointer;
    int references = 1;

    /// <summary>
    /// An IUnknown pointer that keeps this object alive and leads back to it through FromPointer.
    /// </summary>
    public nint NativePointer => pointer != 0 ? pointer : pointer = Wrappers.Instance.GetOrCreateComInterfaceForObject(this, CreateComInterfaceFlags.None);

    public T QueryInterface<T>()
    {
        Interlocked.Increment(ref references);
        return (T)(object)this;
    }

    public static object FromPointer(nint pointer) =>
        ComWrappers.TryGetObject(pointer, out var value) ? value : throw new InvalidCastException("not a pointer of the stand-in host");

    public void Dispose()
    {
        if (Interlocked.Decrement(ref references) == 0) Release();
    }

    protected virtual void Release() {}

    sealed unsafe class Wrappers : ComWrappers
    {
        public static readonly Wrappers Instance = new();

        protected override ComInterfaceEntry* ComputeVtables(object obj, CreateComInterfaceFlags flags, out int count)
        {
            // Only IUnknown is offered: native code adds and releases references and hands the pointer back.
            count = 0;
            return null;
        }

        protected override object CreateObject(nint externalComObject, CreateObjectFlags flags) => throw new NotSupportedException();
        protected override void ReleaseObjects(IEnumerable objects) => throw new NotSupportedException();
    }
}

public static class MarshalInterface<T>
{
    public static T FromAbi(nint pointer) => (T)ComStandIn.FromPointer(pointer);
}

public static class CastExtensions
{
    public static T As<T>(this object value) => (T)value;
}
