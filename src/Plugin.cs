using Newtonsoft.Json;
using System;

namespace CalvaVo
{
 /// <summary>
 /// Saved with the project by type alone: no member is serialized, so the native handles and
 /// delegates stay out of the file.
 /// </summary>
 [JsonObject(MemberSerialization.OptIn)]
 public abstract class Plugin : ViewModelBase
{
    /// <summary>
    /// Set by Load implementations. MenuEnabled treats a non-zero pluginInstance as the plugin
    /// being available.
    /// </summary>
    public IntPtr hModule = IntPtr.Zero;
    public IntPtr pluginInstance = IntPtr.Zero;

    public abstract bool Load();
    public abstract void Unload();
    public abstract bool Configure(string config = null);

}

}
