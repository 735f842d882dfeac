using Microsoft.Win32;
using CalvaVo.Utilities;
using CalvaVo.Utilities.Controls;
using CalvaVo.Views;
using CalvaVo.Windows;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace CalvaVo
{
    public partial class MainWindow : Window
    {
        private const string ProjectFilter = "CalvaVo Project (*.json)|*.json";

        public MainWindow()
        {
            InitializeComponent();
            // The title and the undo/redo bindings follow the current project.
            DataContext = Project.Instance;
            Project.InstanceChanged += (_, _) => DataContext = Project.Instance;

            // Senders reach this through the message name, so they must use the same string.
            Mediator.Instance.Register("ShowToastNotification", ShowToastNotification);
        }

        /// <summary>
        /// Senders may be on any thread, so the toast is built on the UI thread. It is removed when
        /// it asks to close, and fades out after its Duration in seconds.
        /// </summary>
        private void ShowToastNotification(object obj)
        {
            // The cast throws when the message carries anything but ToastNotificationData.
            ToastNotificationData data = (ToastNotificationData)obj;
            // InvokeAsync queues the work and returns at once, so the sender is not held up.
            Dispatcher.InvokeAsync(() =>
            {
                ToastNotification toast = new ToastNotification
                {
                    Title = data.Title,
                    Message = data.Message,
                    IconSource = data.IconSource,
                    ToastType = data.ToastType,
                    ActionButton = data.ActionButton
                };
                // Lets the sender reach the toast after the call.
                data.DisplayedNotification = toast;

                DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(data.Duration) };
                timer.Tick += (s, e) =>
                {
                    // Stopping the timer makes it fire once.
                    timer.Stop();
                    toast.AnimateClose();
                };
                toast.CloseRequested += (s, e) =>
                {
                    // A toast closed early must not get its fade-out later.
                    timer.Stop();
                    toastPanel.Children.Remove(toast);
                };

                toastPanel.Children.Add(toast);
                timer.Start();
            });
        }

        private async void OnNewProject(object sender, RoutedEventArgs e)
        {
            // The current project finishes unloading before the new one is made.
            await Project.Instance.Unload();
            await App.NewProject();
        }

        private async void OnOpenProject(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = ProjectFilter };
            // A cancelled dialog leaves the current project open.
            if (dialog.ShowDialog(this) != true)
                return;

            await Project.Instance.Unload();
            // Load returns null when the file can't be read: a new project replaces it then.
            Project project = await Project.Load(dialog.FileName);
            if (project == null)
                await App.NewProject();
        }

        private void OnSaveProject(object sender, RoutedEventArgs e)
        {
            // A project never saved has no path yet, so it is saved as a new file.
            if (string.IsNullOrEmpty(Project.Instance.Path))
                OnSaveAsProject(sender, e);
            else
                Project.Instance.SaveCommand.Execute(null);
        }

        private void OnSaveAsProject(object sender, RoutedEventArgs e)
        {
            // The dialog proposes the project's name as the file name.
            SaveFileDialog dialog = new SaveFileDialog { Filter = ProjectFilter, FileName = Project.Instance.Name };
            if (dialog.ShowDialog(this) == true)
                Project.Instance.SaveProject(dialog.FileName);
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnProjectSettings(object sender, RoutedEventArgs e)
        {
            new ProjectSettingsWindow { Owner = this }.ShowDialog();
        }

        private void OnAppPreferences(object sender, RoutedEventArgs e)
        {
            new AppPreferencesWindow { Owner = this }.ShowDialog();
        }

        private void OnPlugins(object sender, RoutedEventArgs e)
        {
            new PluginsWindow { Owner = this }.ShowDialog();
        }

        private void OnOptimizationSettings(object sender, RoutedEventArgs e)
        {
            new OptimizationSettingsWindow { Owner = this }.ShowDialog();
        }

        private void OnConsole(object sender, RoutedEventArgs e)
        {
            // The console opens in ConsoleWindow rather than SingletonWindow.
            if (!SelectDockedTab<LoggerView>())
                ConsoleWindow.ShowSingleton(new LoggerView());
        }

        private void OnSoundMixer(object sender, RoutedEventArgs e)
        {
            ShowPanel<SoundMixerView>();
        }

        private void OnTakeRecorder(object sender, RoutedEventArgs e)
        {
            ShowPanel<TakeRecorderView>();
        }

        private void OnGameControllerManager(object sender, RoutedEventArgs e)
        {
            ShowPanel<GameControllerManagerView>();
        }

        private void OnCameraManager(object sender, RoutedEventArgs e)
        {
            ShowPanel<CameraManagerView>();
        }

        /// <summary>
        /// A docked panel gets its tab selected; otherwise it opens in its floating window, from
        /// which its dock icon moves it into a tab.
        /// </summary>
        private static void ShowPanel<TView>() where TView : FrameworkElement, new()
        {
            if (!SelectDockedTab<TView>())
                SingletonWindow.ShowSingleton(new TView());
        }

        private static bool SelectDockedTab<TView>()
        {
            // Only the first tab whose ContentType is exactly TView is selected.
            DockTabViewModel tab = DockTabsManager.Instance.Tabs.FirstOrDefault(t => t.ContentType == typeof(TView));
            if (tab != null)
                DockTabsManager.Instance.Selected = tab;
            return tab != null;
        }

        private async void OnCheckUpdate(object sender, RoutedEventArgs e)
        {
            await Updater.CheckUpdate(false, Application.Current.Shutdown);
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }
    }
}
