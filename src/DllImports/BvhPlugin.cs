/*
 * Wraps a native BVH exporter library behind the Plugin lifecycle. Load loads the library by name,
 * binds its five exports to delegates and asks the library to create an exporter instance. That
 * instance handle is the first argument of every later native call. Initialize, Key and Save
 * forward to the instance, but they only log an error and return when no instance exists, so Load
 * must succeed before they do anything. Unload and Dispose share one teardown path that destroys
 * the instance and then frees the library, clearing both handles.
 */
using System;
using System.Runtime.InteropServices;
using CalvaVo.Utilities;

namespace CalvaVo.DllImports;

public class BvhPlugin : Plugin, IDisposable
{
    private const string pluginName = "BvhExporter";

    /// <summary>
    /// Returns the native exporter handle, and Load treats IntPtr.Zero as a failed creation.
    /// </summary>
    private delegate IntPtr CreateBvhExporterDelegate();

    private delegate void DestroyBvhExporterDelegate(IntPtr processor);

    /// <summary>
    /// The config string is marshalled as null-terminated ANSI text (LPStr), and the skeleton is
    /// passed by reference rather than by value.
    /// </summary>
    public delegate void InitializeBvhDelegate(IntPtr exporterInterface, ref Skeleton skeleton,
        [MarshalAs(UnmanagedType.LPStr)] string config);

    public delegate void KeyBvhDelegate(IntPtr exporterInterface, ref Skeleton skeleton, double timecode);

    private delegate void SaveBvhDelegate(IntPtr exporterInterface,
        [MarshalAs(UnmanagedType.LPStr)] string filepath);

    /// <summary>
    /// These stay null until Load binds them, which is why each forwarding method checks its
    /// delegate before calling it.
    /// </summary>
    private CreateBvhExporterDelegate CreateBvhExporter;
    private DestroyBvhExporterDelegate DestroyBvhExporter;
    public InitializeBvhDelegate InitializeBvh;
    public KeyBvhDelegate KeyBvh;
    private SaveBvhDelegate SaveBvh;

    public BvhPlugin()
    {
    }

    public void Key(ref Skeleton skeleton, double timecode)
    {
        // Both guards log and return instead of throwing, so calls made before a successful Load
        // or after Unload are skipped with only a log entry.
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "BvhExporter instance is not created.");
            return;
        }

        if (KeyBvh == null)
        {
            Logger.Log(MessageType.Error, "KeyBvh delegate is not set.");
            return;
        }

        KeyBvh(pluginInstance, ref skeleton, timecode);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A zero hModule means nothing was loaded or teardown already ran, which makes repeated
        // Dispose or Unload calls harmless.
        if (!disposing || hModule == IntPtr.Zero)
            return;

        // The instance is destroyed while its library is still loaded, so this step must come
        // before FreeLibrary.
        if (DestroyBvhExporter != null && pluginInstance != IntPtr.Zero) DestroyBvhExporter(pluginInstance);
        pluginInstance = IntPtr.Zero;

        if (hModule != IntPtr.Zero) Interop.FreeLibrary(hModule);
        hModule = IntPtr.Zero;
    }

    public override bool Load()
    {
        hModule = Interop.LoadLibrary(pluginName);
        if (hModule == IntPtr.Zero)
            return false;

        CreateBvhExporter = Interop.GetDelegate<CreateBvhExporterDelegate>(hModule, "CreateBvhExporter");
        DestroyBvhExporter = Interop.GetDelegate<DestroyBvhExporterDelegate>(hModule, "DestroyBvhExporter");
        InitializeBvh = Interop.GetDelegate<InitializeBvhDelegate>(hModule, "InitializeBvh");
        KeyBvh = Interop.GetDelegate<KeyBvhDelegate>(hModule, "KeyBvh");
        SaveBvh = Interop.GetDelegate<SaveBvhDelegate>(hModule, "SaveBvh");

        // All five exports are required. If any is missing, the library is freed before throwing,
        // so no half-bound module stays loaded.
        if (CreateBvhExporter == null || DestroyBvhExporter == null || InitializeBvh == null ||
            KeyBvh == null || SaveBvh == null)
        {
            Interop.FreeLibrary(hModule);
            hModule = IntPtr.Zero;
            throw new Exception("Failed to find required functions in plugin: " + pluginName);
        }

        // If creation throws, the error is logged and false is returned while the library stays
        // loaded, and a later Unload or Dispose frees it.
        try
        {
            pluginInstance = CreateBvhExporter();
        }
        catch (Exception ex)
        {
            Logger.Log(MessageType.Error, "Failed to create BvhExporter instance: " + ex.Message);
            return false;
        }

        return pluginInstance != IntPtr.Zero;
    }

    public override void Unload()
    {
        Dispose(true);
    }

    /// <summary>
    /// Accepts any value, including null, and reports success without doing anything, since native
    /// configuration is passed through Initialize.
    /// </summary>
    public override bool Configure(string? config = null)
    {
        return true;
    }

    public void Initialize(ref Skeleton skeleton, string config)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "BvhExporter instance is not created.");
            return;
        }

        if (InitializeBvh == null)
        {
            Logger.Log(MessageType.Error, "InitializeBvh function is not available.");
            return;
        }

        InitializeBvh(pluginInstance, ref skeleton, config);
    }

    public void Save(string file)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "BvhExporter instance is not created.");
            return;
        }

        if (SaveBvh == null)
        {
            Logger.Log(MessageType.Error, "SaveBvh function is not available.");
            return;
        }

        SaveBvh(pluginInstance, file);
    }

    ~BvhPlugin()
    {
    }
}
