/*
 * A user control that shows a spinning icon while its IsLoading dependency property is true.
 * Setting IsLoading, directly or through Loading, runs the change callback, which starts or stops
 * the spin storyboard. Starting shows the control and disables the nearest visual ancestor that is
 * a UIElement. Stopping hides the control and enables that ancestor again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CalvaVo.Utilities
{
    public partial class LoadingSpinner : UserControl
    {
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register("IsLoading", typeof(bool), typeof(LoadingSpinner),
                new PropertyMetadata(false, OnIsLoadingChanged));
        private Storyboard _spinStoryboard;

        public LoadingSpinner()
        {
            InitializeComponent();
            // FindResource throws if no SpinStoryboard resource is reachable, so the resource must
            // be defined in this control's XAML or an ancestor dictionary.
            _spinStoryboard = (Storyboard)FindResource("SpinStoryboard");

            // Starts hidden to match IsLoading's default of false.
            Visibility = Visibility.Hidden;
            IsEnabled = true;
        }

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingSpinner spinner)
            {
                // WPF calls this only when the effective value changes, so setting true twice does
                // not restart the spin.
                if ((bool)e.NewValue == true)
                {
                    spinner.StartInternal();
                }
                else
                {
                    spinner.StopInternal();
                }
            }
        }

        public void Loading(bool loading)
        {
            IsLoading = loading;
        }

        private void StartInternal()
        {
            if (Visibility != Visibility.Visible)
            {
                Visibility = Visibility.Visible;
            }
            UIElement? visual_parent = GetVisualParent<UIElement>(this);
            if (visual_parent != null)
            {
                visual_parent.IsEnabled = false;
            }

            // Removing the storyboard and zeroing the angle makes each start spin from 0 instead
            // of resuming. The true argument makes the storyboard controllable, which Remove needs
            // in order to stop it later.
            _spinStoryboard.Remove(this);
            IconRotate.Angle = 0;
            _spinStoryboard.Begin(this, true);
        }

        private void StopInternal()
        {
            _spinStoryboard.Remove(this);
            IconRotate.Angle = 0;
            Visibility = Visibility.Hidden;
            UIElement? visual_parent = GetVisualParent<UIElement>(this);
            if (visual_parent != null)
            {
                visual_parent.IsEnabled = true;
            }
        }

        /// <summary>
        /// Climbs VisualTreeHelper parents from the child and returns the first one of type T.
        /// Returns null when the control has no visual parent yet, and in that case nothing is
        /// disabled or enabled.
        /// </summary>
        private T? GetVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T targetParent)
                {
                    return targetParent;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }
}
