/*
 * Builds the plugin list for the plugins window from the embedded PluginList.json resource,
 * grouped by category. Each entry is marked enabled when the project currently holds a loaded
 * instance of it, and available when the licence features include its module. The constructor
 * loads once and selects the first category. Changing SelectedCategory raises notifications for
 * itself and for PluginsInSelectedCategory, so a bound list refreshes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CalvaVo.Windows
{
    public class PluginInfo
    {
        public string Name { get; set; }
        public string Module { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public bool Enabled { get; set; }
        public bool Available { get; set; }
    }

    public class PluginsWindowViewModel : ViewModelBase
    {
        private string _selectedCategory = string.Empty;
        private Dictionary<string, List<PluginInfo>> _pluginsByCategory = new();

        public List<string> Categories => _pluginsByCategory.Keys.ToList();

        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (_selectedCategory != value)
                {
                    _selectedCategory = value;
                    OnPropertyChanged("SelectedCategory");
                    OnPropertyChanged(nameof(PluginsInSelectedCategory));
                }
            }
        }

        /// <summary>
        /// A null or unknown category yields a new empty list, so bindings get an empty list rather
        /// than a failed lookup.
        /// </summary>
        public List<PluginInfo> PluginsInSelectedCategory =>
            _selectedCategory != null && _pluginsByCategory.TryGetValue(_selectedCategory, out var plugins)
                ? plugins
                : new List<PluginInfo>();

        public PluginsWindowViewModel()
        {
            LoadPlugins();

            if (Categories.Count != 0)
            {
                SelectedCategory = Categories.First();
            }
        }

        private void LoadPlugins()
        {
            using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalvaVo.Resources.Config.PluginList.json"))
            {
                if (stream == null)
                {
                    // With no embedded resource the dictionary stays empty, so Categories is empty
                    // and the constructor selects nothing.
                    return;
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    // The JSON is read as an object whose Categories property maps each category
                    // name to an array of plugin entries. Other top-level keys are ignored.
                    var jsonData = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, List<PluginInfo>>>>(reader.ReadToEnd());
                    if (jsonData?.ContainsKey("Categories") == true)
                    {
                        _pluginsByCategory = jsonData["Categories"];

                        string[] features = LicenseModuleImport.Instance.GetFeatures();
                        foreach (var category in _pluginsByCategory)
                        {
                            for (int i = 0; i < category.Value.Count; i++)
                            {
                                PluginInfo plugin = category.Value[i];
                                
                                // A plugin counts as enabled only when the project returns it with
                                // a non-zero native instance pointer. A plugin the project does
                                // not have maps to zero.
                                nint pluginInstance = Project.Instance.GetPlugin(plugin.Name)?.pluginInstance ?? IntPtr.Zero;
                                plugin.Enabled = pluginInstance != IntPtr.Zero;
                                plugin.Available = features.Contains(plugin.Module);
                                category.Value[i] = plugin;
                            }
                        }
                    }
                }
            }
            return;
        }
    }
}
