using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalvaVo.Windows
{
    /// <summary>
    /// Design-time Data Context for the WPF Application. This class is to be used for design-time binding to the
    /// PluginsWindow.
    /// </summary>
    public class DesignTimeData : INotifyPropertyChanged
    {
        private Dictionary<string, List<PluginInfo>> _pluginsByCategory;
        private string _selectedCategory = string.Empty;

        //Load JSON file from the file system at design time
        public DesignTimeData()
        {
            
            // Reads the plugin list from a relative path, so it only resolves when the working
            // directory sits next to the CalvaVo folder, as at design time.
            string json = string.Empty;
            
            {
                using (StreamReader reader = new StreamReader(@"../CalvaVo/Resources/Config/PluginList.json"))
                {
                    json = reader.ReadToEnd();

                    JsonNode jn = JsonNode.Parse(json);

                    // Only the "Categories" object is used; each key is a category name and maps
                    // to the plugins listed under it.
                    _pluginsByCategory = JsonSerializer.Deserialize<Dictionary<string, List<PluginInfo>>>(jn["Categories"]);
               
                    // With no categories the selection stays empty, and PluginsInSelectedCategory
                    // returns an empty list.
                    if (Categories.Any())
                    {
                        SelectedCategory = Categories.First();
                    }
                }
            } 
        }

        public List<string> Categories => _pluginsByCategory.Keys.ToList();

        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // Raising a change only on a real change stops the list from being rebuilt when
                // the same category is selected again.
                if (_selectedCategory != value)
                {
                    _selectedCategory = value;
                    OnPropertyChanged(nameof(SelectedCategory));
                    // The plugin list depends on the selected category, so it is raised as well.
                    OnPropertyChanged(nameof(PluginsInSelectedCategory));
                }
            }
        }

        /// <summary>
        /// An unknown or null category gives a fresh empty list instead of throwing.
        /// </summary>
        public List<PluginInfo> PluginsInSelectedCategory =>
            _selectedCategory != null && _pluginsByCategory.ContainsKey(_selectedCategory)
                ? _pluginsByCategory[_selectedCategory]
                : new List<PluginInfo>();

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
