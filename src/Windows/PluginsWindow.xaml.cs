/*
 * Shows the plugin catalogue bound to a PluginsWindowViewModel and lets each toggle ask, through
 * the Mediator, for its plugin to be switched. Afterwards the toggle is synced to whatever state
 * the project actually ends up in. Escape closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalvaVo.Windows
{
    public partial class PluginsWindow : Window
    {
        private readonly PluginsWindowViewModel _viewModel;

        public PluginsWindow()
        {
            InitializeComponent();

            _viewModel = new PluginsWindowViewModel();
            DataContext = _viewModel;
            
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) Close();
            };
        }

        /// <summary>
        /// Runs a nested dispatcher loop until a Background-priority callback ends it, so queued
        /// work of higher priority, such as rendering, is processed before the method returns.
        /// </summary>
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();

            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                                                                                {
                                                                                    frame.Continue = false;
                                                                                }));

            Dispatcher.PushFrame(frame);     // This Triggers the emty frame.
        }

        private async void OnPluginToggled(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton { DataContext: PluginInfo plugin } toggle)
            {
                // The requested state is applied first. It is overwritten below with the state
                // read back after the notification completes.
                plugin.Enabled = toggle.IsChecked.Value;

                spinner.Loading(true);

                // Notify via Mediator that the plugin has been toggled
                Type pluginType = PluginUtils.NameToPluginType(plugin.Name);
                if (pluginType != null)
                {
                    await Mediator.Instance.NotifyAsync("PluginToggled", pluginType);
                }

                // Set the 'real' state of the plugin
                plugin.Enabled = (Project.Instance.GetPlugin(plugin.Name)?.pluginInstance ?? IntPtr.Zero) != IntPtr.Zero;
               
                // Update the ToggleButton's state
                toggle.Checked -= OnPluginToggled;
                toggle.Unchecked -= OnPluginToggled;
                // The handlers were detached just above so that setting IsChecked here does not
                // run this method again.
                toggle.IsChecked = plugin.Enabled;
                toggle.Checked += OnPluginToggled;
                toggle.Unchecked += OnPluginToggled;
                spinner.Loading(false);
            }
        }
    }
}
