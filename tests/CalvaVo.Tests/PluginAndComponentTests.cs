/*
 * Checks that a Plugin subclass saved with Json.NET type names keeps only its type and neither
 * native handle, and that Activate on a component raises a change named IsEnabled.
 */
using CalvaVo;
using CalvaVo.Components;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using Xunit;

namespace CalvaVo.Tests;

public class PluginAndComponentTests
{
    /// <summary>
    /// A minimal Plugin whose Load stores 42 in both handles. A non-zero value makes it observable
    /// when the handles are left out of the JSON.
    /// </summary>
    private class NativePlugin : Plugin
    {
        public Action<IntPtr> Callback;
        public NativePlugin() { Callback = p => { }; }
        public override bool Load() { hModule = pluginInstance = new IntPtr(42); return true; }
        public override void Unload() { }
        public override bool Configure(string config = null) => true;
    }

    [Fact]
    public void PluginIsSavedByTypeAlone()
    {
        var plugin = new NativePlugin();
        plugin.Load();
        var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, PreserveReferencesHandling = PreserveReferencesHandling.Objects };

        // Serializing as a collection of the base type makes TypeNameHandling.Auto write the
        // concrete type name, which the reload relies on to rebuild a NativePlugin.
        string json = JsonConvert.SerializeObject(new ObservableCollection<Plugin> { plugin }, settings);

        Assert.DoesNotContain("hModule", json);
        Assert.DoesNotContain("pluginInstance", json);
        var loaded = JsonConvert.DeserializeObject<ObservableCollection<Plugin>>(json, settings);
        // The reloaded plugin starts with a zero instance handle, because the handle was never
        // written.
        Assert.Equal(IntPtr.Zero, Assert.IsType<NativePlugin>(Assert.Single(loaded)).pluginInstance);
    }

    [Fact]
    public void IsEnabledRaisesItsOwnName()
    {
        var transform = new SceneEntity().GetComponent<Transform>();
        var changed = new List<string>();
        transform.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        transform.Activate();

        Assert.True(transform.IsEnabled);
        Assert.Contains(nameof(Component.IsEnabled), changed);
    }
}
