/*
 * Holds project settings as one JSON string and expands it into typed values described by an
 * embedded schema. Load reads the schema resource named by SchemaName into categories of named
 * Setting objects, fills each missing Value from its Default, then overlays whatever Settings
 * holds. Save walks the same categories and writes back into Settings only what differs from the
 * defaults, so Load must run before Save, and a round trip keeps the string small.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CalvaVo
{
    public class ProjectSettings
    {
        /// <summary>
        /// Serialized form, keyed by category name and then by setting name, as written by Save.
        /// </summary>
        [JsonProperty]
        public string Settings { get; set; } = "";

        /// <summary>
        /// Null until Load has read the schema; keyed first by category name, then by setting name.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, Dictionary<string, Setting>>? Categories { get; private set; }

        /// <summary>
        /// Name of the embedded schema under Resources/Config.
        /// </summary>
        protected virtual string SchemaName => "ProjectSettingsSchema";

        public void Load()
        {
            using Stream? fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"CalvaVo.Resources.Config.{SchemaName}.json");
            if (fileStream != null)
            {
                using StreamReader reader = new(fileStream);
                var schemaText = reader.ReadToEnd();
                Categories = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Setting>>>(schemaText);
            }

            // Defaults come first: a Value that is already set is kept, and a null one takes
            // Default, including the sub-properties of "group" settings.
            foreach (var category in Categories)
            {
                foreach (var property in category.Value)
                {
                    if (property.Value.Type == "group")
                    {
                        foreach (var subProperty in property.Value.Properties)
                        {
                            var subSetting = subProperty.Value;
                            subSetting.Value ??= subProperty.Value.Default;
                        }
                    }
                    var setting = property.Value;
                    setting.Value ??= property.Value.Default;
                }
            }
            
            // Saved values then override the defaults; categories and keys that are not in the
            // schema are skipped, so stale entries in Settings are dropped on the next Save.
            if (!string.IsNullOrEmpty(Settings))
            {
                var settingsDict = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object?>>>(Settings);

                if (settingsDict != null)
                {
                    foreach (var category in settingsDict)
                    {
                        if (Categories != null && Categories.ContainsKey(category.Key))
                        {
                            foreach (var kv in category.Value)
                            {
                                if (Categories[category.Key].ContainsKey(kv.Key))
                                {
                                    var setting = Categories[category.Key][kv.Key];

                                    // A group is stored as a nested JSON object; only the sub-keys
                                    // that the schema declares are applied.
                                    if (setting.Type == "group" && kv.Value is JObject groupObj) // Safe cast from object
                                    {
                                        foreach (var groupKv in groupObj)
                                        {
                                            if (setting.Properties.ContainsKey(groupKv.Key))
                                            {
                                                if (setting.Properties[groupKv.Key].Type == "list")
                                                {
                                                    // For lists the saved array becomes Options and
                                                    // Value gets a separate copy of it; a null array
                                                    // gives an empty list.
                                                    setting.Properties[groupKv.Key].Options = groupKv.Value.ToObject<List<string>>() ?? new List<string>();
                                                    setting.Properties[groupKv.Key].Value = setting.Properties[groupKv.Key].Options.ToList();
                                                }
                                                else
                                                {
                                                    setting.Properties[groupKv.Key].Value = groupKv.Value.ToObject<object>();
                                                }
                                            }
                                        }
                                    }
                                    else if (setting.Type == "list" && kv.Value is JArray arr)
                                    {
                                        setting.Options = arr.ToObject<List<string>>() ?? new List<string>();
                                        setting.Value = setting.Options.ToList();
                                    }
                                    else
                                    {
                                        // Scalars, and any value whose JSON shape does not match
                                        // its Type, are stored as Json.NET deserialized them.
                                        setting.Value = kv.Value; // Already an object
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public void Save()
        {
            // Without Load there is no schema to compare against.
            if (Categories == null)
            {
                throw new InvalidOperationException("Categories must be loaded before saving.");
            }

            var settingsDict = new Dictionary<string, Dictionary<string, object?>>();

            foreach (var category in Categories)
            {
                var filteredSettings = new Dictionary<string, object?>();

                foreach (var setting in category.Value)
                {
                    if (setting.Value.Type == "group")
                    {
                        var filteredSubSettings = new Dictionary<string, object?>();

                        foreach (var subSetting in setting.Value.Properties)
                        {
                            // A sub-setting equal to its default is left out, and a group with no
                            // differing sub-setting is omitted entirely.
                            if (!Equals(subSetting.Value.Value, subSetting.Value.Default))
                            {
                                filteredSubSettings[subSetting.Key] = subSetting.Value.Value;
                            }
                        }

                        if (filteredSubSettings.Count > 0)
                        {
                            filteredSettings[setting.Key] = filteredSubSettings;
                        }
                    }
                    else if (setting.Value.Type == "list")
                    {
                        // Lists are saved from Options, not Value, whenever they are non-empty,
                        // even if they match the default.
                        if (setting.Value.Options != null && setting.Value.Options.Count > 0)
                        {
                            filteredSettings[setting.Key] = setting.Value.Options.ToList();
                        }
                    }
                    else
                    {
                        if (!Equals(setting.Value.Value, setting.Value.Default))
                        {
                            filteredSettings[setting.Key] = setting.Value.Value;
                        }
                    }
                }
                
                // Example: if every setting in a category keeps its default, the category is
                // dropped, and if all categories are dropped Settings becomes "{}".
                if (filteredSettings.Count > 0)
                {
                    settingsDict[category.Key] = filteredSettings;
                }
            }

            Settings = JsonConvert.SerializeObject(settingsDict, Formatting.Indented);
        }
    }
}
