/*
 * Copies a file from the application's Resources folder, addressed by a pack URI, into newly
 * allocated unmanaged memory. It returns the pointer and puts the byte count in size.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Resources;
using System.Runtime.InteropServices;

namespace CalvaVo.Utilities;

public static class ResourceLoader
{
    public static IntPtr LoadResource(string resource_path, out int size)
    {
        string path = "pack://application:,,,/CalvaVo;component/Resources/" + resource_path;
        StreamResourceInfo strm = Application.GetResourceStream(new Uri(path));

        if (strm == null)
        {
            throw new Exception("resource not found: " + path);
        }

        MemoryStream ms = new MemoryStream();
        using (strm.Stream)
            strm.Stream.CopyTo(ms);
        byte[] arr = ms.ToArray();
        // This memory is not freed here; the caller owns it and must release it with
        // Marshal.FreeHGlobal.
        IntPtr ptr = Marshal.AllocHGlobal(arr.Length);
        Marshal.Copy(arr, 0, ptr, arr.Length);

        size = arr.Length;
        return ptr;
    }
}
