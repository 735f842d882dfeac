/*
 * Wraps the GltfExporter native library through static P/Invoke declarations rather than
 * delegates, so the runtime resolves the library on the first call and there is no module handle
 * to track. Load creates an exporter instance, and Initialize, Key and Save pass its handle to the
 * matching entry point. Each of them logs and returns when no instance exists. Teardown only
 * destroys the instance, and this class never frees the library itself.
 */
using System;
using System.Runtime.InteropServices;
using CalvaVo.Utilities;

namespace CalvaVo.DllImports;

public class GltfPlugin : Plugin, IDisposable
{
    private const string pluginName = "GltfExporter";

    /// <summary>
    /// Each entry point is resolved by this exact name in the library named by pluginName and
    /// called with the C calling convention.
    /// </summary>
    [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CreateFbxExporter();

    [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void DestroyFbxExporter(IntPtr processor);

    [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void InitializeFbx(IntPtr exporterInterface, ref Skeleton skeleton,
        [MarshalAs(UnmanagedType.LPStr)] string config);

    [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void KeyFbx(IntPtr exporterInterface, ref Skeleton skeleton, double timecode);

    [DllImport(pluginName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SaveFbx(IntPtr exporterInterface,
        [MarshalAs(UnmanagedType.LPStr)] string filepath);

    public GltfPlugin()
    {
    }

    public void Key(ref Skeleton skeleton, double timecode)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "FbxExporter instance is not created.");
            return;
        }

        // No delegate check is needed here, because the entry point is bound statically by
        // DllImport.
        KeyFbx(pluginInstance, ref skeleton, timecode);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Clearing the handle after destroying it makes repeated Dispose or Unload calls do
        // nothing.
        if (disposing && pluginInstance != IntPtr.Zero)
        {
            DestroyFbxExporter(pluginInstance);
            pluginInstance = IntPtr.Zero;
        }
    }

    public override bool Load()
    {
        // A missing library or entry point shows up here as a runtime exception rather than a
        // false return, because Load does not catch it.
        pluginInstance = CreateFbxExporter();
        return pluginInstance != IntPtr.Zero;
    }

    public override void Unload()
    {
        Dispose(true);
    }

    public override bool Configure(string? config = null)
    {
        return true;
    }

    public void Initialize(ref Skeleton skeleton, string config)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "GltfExporter instance is not created.");
            return;
        }

        InitializeFbx(pluginInstance, ref skeleton, config);
    }

    public void Save(string file)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "GltfExporter instance is not created.");
            return;
        }

        SaveFbx(pluginInstance, file);
    }

    ~GltfPlugin()
    {
    }
}
