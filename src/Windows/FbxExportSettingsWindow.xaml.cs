/*
 * Modal dialog whose export button sets DialogResult to true and closes it. The caller then reads
 * ExportSettings for the chosen skeleton, FBX type and version.
 */
using System.Collections.Generic;
using System.Windows;

namespace CalvaVo.Windows
{
    public partial class FbxExportSettingsWindow : Window
    {
        public FbxExportSettingsWindow()
        {
            InitializeComponent();
        }

        // Get the selected options
        public object? ExportSettings
        {
            get
            {
                // Each value is the Tag of the selected ComboBoxItem as a string, or null when
                // nothing is selected or the item has no Tag. All three keys are added on every
                // read.
                var settings = new Dictionary<string, object>();
                settings.Add("Skeleton", (skeletonList.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString());
                settings.Add("FbxType", (typeList.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString());
                settings.Add("Version", (versionList.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString());
                return settings;
            }
            internal set
            {
            }
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }      
    }
}
