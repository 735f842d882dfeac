/*
 * Keeps at most one console window hosting a LoggerView. On the first call, ShowSingleton creates
 * the window, makes the main window its owner and shows it. On later calls it restores and focuses
 * the window that already exists. The Closed handler clears the static reference, so the next call
 * builds a fresh window.
 */
using CalvaVo.Views;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVo.Windows
{
    /// <summary>
    /// Interaction logic for ConsoleWindow.xaml
    /// </summary>
    public partial class ConsoleWindow : Window
    {
        private static ConsoleWindow? _instance;
        
        public static void ShowSingleton(LoggerView view)
        {
            if (_instance == null)
            {
                _instance = new ConsoleWindow(view);
                // A closed WPF window cannot be shown again, so clearing the field on close makes
                // both ShowSingleton and CloseSingleton treat it as gone.
                _instance.Closed += (s, e) => _instance = null;
                _instance.Owner = Application.Current.MainWindow;
                _instance.Show();
                _instance.Activate();
            }
            else
            {
                if (_instance.WindowState == WindowState.Minimized)
                    _instance.WindowState = WindowState.Normal;
                _instance.Activate();
                _instance.Focus();
            }
        }

        public static void CloseSingleton()
        {
            if (_instance != null)
            {
                _instance.Close();
            }
        }

        public ConsoleWindow(LoggerView view)
        {
            InitializeComponent();
            view.HorizontalAlignment = HorizontalAlignment.Stretch;
            view.VerticalAlignment = VerticalAlignment.Stretch;

            // Add the view into the content grid
            ContentHost.Children.Add(view);
        }

    }
}
