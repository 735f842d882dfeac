/*
 * Wraps a native pointer and element count. It can copy the elements into a managed array or read
 * the memory as a null-terminated 8-bit string.
 */
using System;

namespace CalvaVo.Utilities;

public struct CSpan<T> where T : unmanaged
{
    public unsafe T* ptr;
    public ulong size;
    public readonly unsafe T[] ToArray(bool nullable = false)
    {
        if (nullable)
        {
            // With nullable set, a null pointer or zero size gives null instead of an array.
            if (ptr == null || size == 0) return null;
        }

        var arr = new T[size];
        // A null pointer with a nonzero size gives a zero-filled array of that length.
        if (ptr == null) return arr;

        fixed (void* p = arr)
        {
            var l = (int)size * sizeof(T);
            Buffer.MemoryCopy(ptr, p, l, l);
        }

        return arr;
    }
    public override readonly unsafe string ToString()
    {
        if (ptr == null || size == 0) return "";
        return new(((sbyte*)ptr));
    }
}
