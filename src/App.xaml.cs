using CalvaVo.Utilities;
using System.IO;
using System.Linq;
using System.Windows;

namespace CalvaVo
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once shutdown begins, so code still queued on the dispatcher can skip its work.
        /// </summary>
        public static bool IsAppClosing { get; private set; }

        private ThreadSafeLogger _logger;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Console output goes to a log file from here on.
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVo", "Logs");
            Directory.CreateDirectory(logFolder);
            _logger = new ThreadSafeLogger(Path.Combine(logFolder, "CalvaVo.log"));
            Console.SetOut(new ConsoleLoggerWriter(_logger));

            SplashScreen splash = new SplashScreen();
            splash.Show();

            // The splash was created first, so MainWindow is set by hand before any window uses it
            // as its Owner.
            MainWindow = new CalvaVo.MainWindow();
            MainWindow.Show();

            // A .json project passed on the command line is opened; otherwise, or when the file
            // does not exist or can't be read (Load then returns null), a new project is created.
            string file = e.Args.FirstOrDefault(a => Path.GetExtension(a).Equals(".json", StringComparison.OrdinalIgnoreCase));
            Project project = file != null ? await Project.Load(file) : null;
            if (project == null)
                await NewProject();

            splash.Close();

            await Updater.CheckUpdate(true, Shutdown);
        }

        protected override async void OnExit(ExitEventArgs e)
        {
            IsAppClosing = true;
            base.OnExit(e);

            await Project.Instance.Unload();
            _logger?.Stop();
        }

        /// <summary>
        /// Creates an empty project with its built-in entities; AddComponent has activated their
        /// components.
        /// </summary>
        internal static async Task NewProject()
        {
            Project project = new Project("Untitled Project", "");
            await project.InitPlugins();
        }
    }
}
