using System;
using System.Runtime.InteropServices;

namespace CalvaVo.Utilities
{
    public static class CamKitNeoImport
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct DecodedFrame
        {
            public IntPtr buffer;
            public int width;
            public int height;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FrameArrivedCallback(IntPtr camera, IntPtr frameGetter, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FramesArrivedCallback(int count, IntPtr cameras, IntPtr frameGetter, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeviceWatcherCallback();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate DecodedFrame GetFrameFunc(IntPtr camera, int index);
    }
}
