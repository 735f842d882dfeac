using System;
using System.IO;

namespace CalvaVo
{
    /// <summary>
    /// The preferences of this machine: the same schema-plus-differences model as the project
    /// settings, with its own schema, the differences kept in a file under the local app data.
    /// </summary>
    public class AppSettings : ProjectSettings
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVo", "AppSettings.json");

        public static AppSettings Instance { get; } = Create();

        protected override string SchemaName => "AppSettingsSchema";

        private static AppSettings Create()
        {
            AppSettings settings = new AppSettings();
            if (File.Exists(FilePath))
                settings.Settings = File.ReadAllText(FilePath);
            settings.Load();
            return settings;
        }

        public new void Save()
        {
            base.Save();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Settings);
        }
    }
}
