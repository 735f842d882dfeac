using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaVo.Windows
{
    /// <summary>
    /// Interaction logic for SingletonWindow.xaml
    /// </summary>
    public partial class SingletonWindow : Window
    {
        // Dictionary to hold instances of the window, keyed by type
        private static readonly Dictionary<Type, SingletonWindow> _instances = new();

        /// <summary>
        /// Opens a singleton window for the given FrameworkElement view.
        /// </summary>
        /// <typeparam name="TView">FrameworkElement type</typeparam>
        /// <param name="view">FrameworkElement to place in content host</param>
        public static void ShowSingleton<TView>(TView view) where TView : FrameworkElement
        {
            // The key is the runtime type, not TView. CloseSingleton<TView> finds the window only
            // when the two match.
            var viewType = view.GetType();
            // Each view type maps to one window. A second call with the same type only brings the
            // existing window forward and discards the new view.
            if (!_instances.TryGetValue(viewType, out var window))
            {
                window = new SingletonWindow(view);
                _instances[viewType] = window;
                // Removing the entry on close lets the next call create a fresh window.
                window.Closed += (s, e) => _instances.Remove(viewType);

                window.Owner = System.Windows.Application.Current.MainWindow;
                window.Show();
                window.Activate();
            }
            else
            {
                // If the window is already open, bring it to the front
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
                window.Focus();
            }
        }

        /// <summary>
        /// Closes the singleton window for the given FrameworkElement view.
        /// </summary>
        public static void CloseSingleton<TView>() where TView : FrameworkElement
        {
            var viewType = typeof(TView);
            if (_instances.TryGetValue(viewType, out var window))
            {
                window.Close();
            }
        }
        public static void CloseSingleton(Type type)
        {
            if (_instances.TryGetValue(type, out var window))
            {
                window.Close();
            }
        }
        public static void CloseSingleton()
        {
            // Iterate over a copy, because each Close fires Closed, and that handler removes the
            // entry from _instances.
            foreach (var window in _instances.ToList())
            {
                window.Value.Close();
            }
        }


        public SingletonWindow(FrameworkElement view)
        {
            InitializeComponent();
            DataContext = Project.Instance;
            // The handler is detached on close, so the static event doesn't keep this window alive.
            EventHandler onInstanceChanged = (_, _) => DataContext = Project.Instance;
            Project.InstanceChanged += onInstanceChanged;
            Closed += (_, _) => Project.InstanceChanged -= onInstanceChanged;
            view.HorizontalAlignment = HorizontalAlignment.Stretch;
            view.VerticalAlignment = VerticalAlignment.Stretch;
            this.ContentHost.Children.Add(view);
            // A null Tag gives an empty title. A non-string Tag throws on the cast.
            Title = (string)view.Tag ?? "";
            MinHeight = 300;
            MinWidth = 500;
        }
    }
}
