using System;
using System.Runtime.InteropServices;

namespace CalvaVo.DllImports
{
    /// <summary>
    /// Loads the native libraries by bare name: X.dll on Windows, libX.so beside the assembly
    /// elsewhere. Failures give zero or null instead of throwing.
    /// </summary>
    public static class Interop
    {
        public static IntPtr LoadLibrary(string name)
        {
            if (string.IsNullOrEmpty(name))
                return IntPtr.Zero;
            return NativeLibrary.TryLoad(name, typeof(Interop).Assembly, null, out IntPtr handle) ? handle : IntPtr.Zero;
        }

        public static void FreeLibrary(IntPtr module)
        {
            if (module != IntPtr.Zero)
                NativeLibrary.Free(module);
        }

        public static T GetDelegate<T>(IntPtr module, string export) where T : Delegate
        {
            if (module == IntPtr.Zero || !NativeLibrary.TryGetExport(module, export, out IntPtr address))
                return null;
            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }
    }
}
