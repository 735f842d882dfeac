/*
 * Code-behind for a camera manager panel that binds to the current project's CameraManager
 * component and forwards row-level gestures to it. Reset looks up the component and makes it the
 * DataContext, and it runs again whenever the project instance changes, so every handler reads
 * _manager afresh. Track rows identify their VideoTrack through the clicked element's DataContext,
 * which is passed to the manager's commands or methods. The playback slider keeps a local dragging
 * flag beside the manager's IsScrubbing so that only user drags become seeks.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using CalvaVo.Components;
using CalvaVo.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVo.Views
{
    /// <summary>
    /// Interaction logic for CameraManagerView.xaml
    /// </summary>
    public partial class CameraManagerView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Nullable, so each handler checks it before use.
        /// </summary>
        private CameraManager? _manager;
        /// <summary>
        /// True only between mouse-down and mouse-up on the playback slider; ValueChanged uses it
        /// to tell drags apart from binding updates.
        /// </summary>
        private bool _sliderDragging = false;

        public CameraManagerView()
        {
            InitializeComponent();
            Tag = "Camera Manager";

            Reset();

            // Rebinding on a project switch keeps bindings and handlers pointed at the new
            // project's CameraManager instead of the old one.
            Project.InstanceChanged += (_, _) =>
            {
                Reset();
            };
        }

        private void Reset()
        {
            _manager = Project.Instance.GetComponent<CameraManager>();
            DataContext = _manager;
        }

        private void OnDock(object sender, MouseButtonEventArgs e)
        {
            DockTabsManager.Instance.Dock(this);
        }

        /// <summary>
        /// Row controls sit inside an item template, so the VideoTrack is the sender's DataContext;
        /// a sender that is not a FrameworkElement, or any other DataContext type, gives null.
        /// </summary>
        private VideoTrack? GetTrack(object sender)
        {
            return (sender as FrameworkElement)?.DataContext as VideoTrack;
        }

        private void RemoveTrack_Click(object sender, MouseButtonEventArgs e)
            => _manager?.RemoveTrackCommand.Execute(GetTrack(sender));

        private void MoveTrackUp_Click(object sender, MouseButtonEventArgs e)
            => _manager?.MoveTrackUpCommand.Execute(GetTrack(sender));

        private void MoveTrackDown_Click(object sender, MouseButtonEventArgs e)
            => _manager?.MoveTrackDownCommand.Execute(GetTrack(sender));

        private void LoadFile_Click(object sender, MouseButtonEventArgs e)
            => _manager?.LoadFileCommand.Execute(GetTrack(sender));

        private void ClearSource_Click(object sender, MouseButtonEventArgs e)
            => _manager?.ClearSourceCommand.Execute(GetTrack(sender));

        private void AddWebcam_Click(object sender, MouseButtonEventArgs e)
        {
            var track = GetTrack(sender);

            // Does nothing when the click did not come from a track row or no manager is bound.
            if (track == null || _manager == null)
            {
                return;
            }

            if (_manager.AvailableCameras.Count > 0)
            {
                // Select the first available camera immediately.
                track.SourceType = VideoSourceType.Webcam;
                _manager.SelectCamera(track, _manager.AvailableCameras[0]);
            }
            else
            {
                // No cameras detected — still promote to webcam track so the
                // user can pick one once they connect a device.
                track.SourceType = VideoSourceType.Webcam;
            }
        }

        /// <summary>
        /// The camera is applied only when the drop-down closes, so SelectedItem changes made
        /// without the drop-down closing are not sent to SelectCamera from here; closing with no
        /// CameraItem selected does nothing.
        /// </summary>
        private void CameraComboBox_DropDownClosed(object sender, System.EventArgs e)
        {
            if (sender is not System.Windows.Controls.ComboBox combo)
            {
                return;
            }

            if (combo.DataContext is not VideoTrack track)
            {
                return;
            }

            if (combo.SelectedItem is CameraItem camera && _manager != null)
            {
                _manager.SelectCamera(track, camera);
            }
        }

        private void ResolutionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.ComboBox combo)
            {
                return;
            }

            if (combo.DataContext is not VideoTrack track)
            {
                return;
            }

            // A cleared selection leaves SelectedItem null, which fails the string pattern, so no
            // resolution is applied.
            if (combo.SelectedItem is string resolution && _manager != null)
            {
                _manager.SelectResolution(track, resolution);
            }
        }

        private void ChangeOutputFolder_Click(object sender, MouseButtonEventArgs e)
        {
            if (_manager == null)
            {
                return;
            }

            // Opens at the current output path; ShowDialog returns a nullable bool and only an
            // explicit true replaces the path, so cancelling keeps it.
            var dialog = new OpenFolderDialog
            {
                Title = "Select Recording Output Folder",
                InitialDirectory = _manager.RecordingOutputPath
            };

            if (dialog.ShowDialog() == true)
            {
                _manager.RecordingOutputPath = dialog.FolderName;
            }
        }

        private void PlaybackSlider_DragStart(object sender, MouseButtonEventArgs e)
        {
            // Set on mouse-down together with the manager's IsScrubbing; both are cleared again in
            // DragEnd.
            _sliderDragging = true;

            if (_manager != null)
            {
                _manager.IsScrubbing = true;
            }
        }

        private void PlaybackSlider_DragEnd(object sender, MouseButtonEventArgs e)
        {
            _sliderDragging = false;

            if (_manager != null)
            {
                _manager.IsScrubbing = false;
            }
        }

        /// <summary>
        /// Playback also moves the value through the PlaybackPositionSeconds binding; only changes
        /// made while dragging are sent as seeks.
        /// </summary>
        private void PlaybackSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (_sliderDragging && _manager != null)
            {
                // Each value change during a drag becomes a seek, e.g. dragging from 10 to 10.5
                // sends SeekTo for every value the slider reports along the way, ending with 10.5.
                _manager.SeekTo(e.NewValue);
            }
        }
    }
}
