/*
 * Wraps a native FBX exporter library behind the Plugin lifecycle. Load loads the library, binds
 * its exports to delegates and creates an exporter instance whose handle is the first argument of
 * every later native call. Key has two overloads: one keys a skeleton pose at a timecode, and the
 * other keys an array of blend-shape weights. Each forwarding method logs and returns when the
 * instance or its delegate is missing, so Load must succeed first. Dispose and Unload share one
 * teardown that destroys the instance before freeing the library.
 */
using System;
using System.Runtime.InteropServices;
using CalvaVo.Utilities;

namespace CalvaVo.DllImports;

public class FbxPlugin : Plugin, IDisposable
{
    private const string pluginName = "FbxExporter";

    /// <summary>
    /// Returns the native exporter handle, and Load treats IntPtr.Zero as a failed creation.
    /// </summary>
    private delegate IntPtr CreateFbxExporterDelegate();

    private delegate void DestroyFbxExporterDelegate(IntPtr processor);

    /// <summary>
    /// The config string is marshalled as null-terminated ANSI text (LPStr), and the skeleton is
    /// passed by reference.
    /// </summary>
    public delegate void InitializeFbxDelegate(IntPtr exporterInterface, ref Skeleton skeleton,
        [MarshalAs(UnmanagedType.LPStr)] string config);

    public delegate void KeyFbxDelegate(IntPtr exporterInterface, ref Skeleton skeleton, double timecode);

    /// <summary>
    /// The native side receives the array together with an explicit element count, because a bare
    /// float array carries no length across the boundary.
    /// </summary>
    public delegate void KeyFbxBlendShapesDelegate(IntPtr exporterInterface, float[] weights, int length,
        double timecode);

    private delegate void SaveFbxDelegate(IntPtr exporterInterface,
        [MarshalAs(UnmanagedType.LPStr)] string filepath);

    private CreateFbxExporterDelegate CreateFbxExporter;
    private DestroyFbxExporterDelegate DestroyFbxExporter;
    public InitializeFbxDelegate InitializeFbx;
    public KeyFbxDelegate KeyFbx;
    /// <summary>
    /// Unlike the other bound exports, this one is optional because Load does not require it, so it
    /// may still be null after a successful Load.
    /// </summary>
    public KeyFbxBlendShapesDelegate KeyFbxBlendShapes;
    private SaveFbxDelegate SaveFbx;

    public FbxPlugin()
    {
    }

    public void Key(ref Skeleton skeleton, double timecode)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "FbxExporter instance is not created.");
            return;
        }

        if (KeyFbx == null)
        {
            Logger.Log(MessageType.Error, "KeyFbx delegate is not set.");
            return;
        }

        KeyFbx(pluginInstance, ref skeleton, timecode);
    }

    public void Key(float[] weights, double timecode)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "FbxExporter instance is not created.");
            return;
        }

        // This is the only guard against a library that lacks the blend-shape export, because Load
        // succeeds without it.
        if (KeyFbxBlendShapes == null)
        {
            Logger.Log(MessageType.Error, "KeyFbx delegate is not set.");
            return;
        }

        // The count comes from the managed array, so a five-element array sends 5. A null array
        // throws at weights.Length before any native call.
        KeyFbxBlendShapes(pluginInstance, weights, weights.Length, timecode);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // This guard makes repeated Dispose or Unload calls do nothing once the module is
        // freed.
        if (!disposing || hModule == IntPtr.Zero)
            return;

        // The instance is destroyed while its library is still loaded, so this step has to come
        // before FreeLibrary.
        if (DestroyFbxExporter != null && pluginInstance != IntPtr.Zero) DestroyFbxExporter(pluginInstance);
        pluginInstance = IntPtr.Zero;

        if (hModule != IntPtr.Zero) Interop.FreeLibrary(hModule);
        hModule = IntPtr.Zero;
    }

    public override bool Load()
    {
        hModule = Interop.LoadLibrary(pluginName);
        if (hModule == IntPtr.Zero)
            return false;

        CreateFbxExporter = Interop.GetDelegate<CreateFbxExporterDelegate>(hModule, "CreateFbxExporter");
        DestroyFbxExporter = Interop.GetDelegate<DestroyFbxExporterDelegate>(hModule, "DestroyFbxExporter");
        InitializeFbx = Interop.GetDelegate<InitializeFbxDelegate>(hModule, "InitializeFbx");
        KeyFbx = Interop.GetDelegate<KeyFbxDelegate>(hModule, "KeyFbx");
        KeyFbxBlendShapes = Interop.GetDelegate<KeyFbxBlendShapesDelegate>(hModule, "KeyFbxBlendShapes");
        SaveFbx = Interop.GetDelegate<SaveFbxDelegate>(hModule, "SaveFbx");

        // KeyFbxBlendShapes is left out of this check, so a library lacking only that export still
        // loads. A miss on any of the other five frees the library before throwing.
        if (CreateFbxExporter == null || DestroyFbxExporter == null || InitializeFbx == null ||
            KeyFbx == null || SaveFbx == null)
        {
            Interop.FreeLibrary(hModule);
            hModule = IntPtr.Zero;
            throw new Exception($"Failed to find required functions in plugin: {pluginName}");
        }

        // If creation throws, the error is logged and false is returned while the library stays
        // loaded, and a later Unload or Dispose frees it.
        try
        {
            pluginInstance = CreateFbxExporter();
        }
        catch (Exception ex)
        {
            Logger.Log(MessageType.Error, $"Failed to create FbxExporter instance: {ex.Message}");
            return false;
        }

        return pluginInstance != IntPtr.Zero;
    }

    public override void Unload()
    {
        Dispose(true);
    }

    /// <summary>
    /// Accepts any value, including null, and always reports success, since native configuration is
    /// passed through Initialize.
    /// </summary>
    public override bool Configure(string? config = null)
    {
        return true;
    }

    public void Initialize(ref Skeleton skeleton, string config)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "FbxExporter instance is not created.");
            return;
        }

        if (InitializeFbx == null)
        {
            Logger.Log(MessageType.Error, "InitializeFbx delegate is not set.");
            return;
        }

        InitializeFbx(pluginInstance, ref skeleton, config);
    }

    public void Save(string file)
    {
        if (pluginInstance == IntPtr.Zero)
        {
            Logger.Log(MessageType.Error, "FbxExporter instance is not created.");
            return;
        }

        if (SaveFbx == null)
        {
            Logger.Log(MessageType.Error, "SaveFbx delegate is not set.");
            return;
        }

        SaveFbx(pluginInstance, file);
    }

    ~FbxPlugin()
    {
    }
}
