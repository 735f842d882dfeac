/*
 * About dialog that binds to itself. It shows the application version, the license status, the
 * feature list joined with " | ", and the camera and actor quotas. These are read from the license
 * module and show "N/A" when the quota table is null or lacks the key.
 */
using CalvaVo.Utilities;
using System.Windows;

namespace CalvaVo.Windows
{
    public partial class AboutWindow : Window
    {
        public string AppVersion => Utilities.Utilities.GetAppVersion();
        public string License => LicenseModuleImport.Instance.GetLicenseStatus();
        public string Features => string.Join(" | ", LicenseModuleImport.Instance.GetFeatures()); 
        public string MaxCameras => LicenseModuleImport.Quota?.TryGetValue("camera", out int cameras) == true ? cameras.ToString() : "N/A";
        public string MaxActors => LicenseModuleImport.Quota?.TryGetValue("actor", out int actors) == true ? actors.ToString() : "N/A";

        public AboutWindow()
        {
            InitializeComponent();
            // With DataContext set to the window, the XAML bindings read the expression-bodied
            // properties, which recompute on every get.
            DataContext = this;

        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
