using System.Collections.Generic;

namespace CalvaVo
{
    /// <summary>
    /// One node of a settings schema (ProjectSettings, AppSettings): a value with its default and
    /// how the editors show it, or a group of named settings.
    /// </summary>
    public class Setting
    {
        public string Type { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public bool User { get; set; }
        public object Value { get; set; }
        public object Default { get; set; }
        public List<string> Options { get; set; }
        public Dictionary<string, Setting> Properties { get; set; }
    }
}
