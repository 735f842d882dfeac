/*
 * Hosts the camera feed panel: it keeps a list of VideoCamera components taken from the project's
 * persistent entities and receives frame batches from the native camera kit through a registered
 * callback. Depending on two mode flags, each batch either runs skeleton tracking to feed Actor
 * components or runs extrinsic alignment to write camera transforms back to entity Transforms.
 * Tracking mode is switched by the "ToggleTracking" mediator message and align mode by OnAlign3D.
 * The camera list is rebuilt when the project or its entity collection changes, and the list and
 * mode flags are set under a shared static lock.
 */
using CalvaVo.Components;
using CalvaVo.Utilities;
using CalvaVo.Utilities.Controls;
using CalvaVo.WebView;
using CalvaVo.WebView.Tracking3DView;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalvaVo.Views
{
    /// <summary>
    /// Interaction logic for CameraFeedView.xaml
    /// </summary>
    public partial class CameraFeedView : UserControl
    {
        /// <summary>
        /// Views over the project's persistent entities, filtered to those carrying a VideoCamera
        /// and those carrying an Actor; their Source is assigned when a project instance is set.
        /// </summary>
        public System.Windows.Data.CollectionViewSource FilteredCameraEntities { get; }
        public System.Windows.Data.CollectionViewSource FilteredActorEntities { get; }
        public ICommand AddCameraCommand { get; private set; }
        /// <summary>
        /// Camera components that the frame callback matches to native cameras by cameraPtr;
        /// rebuilt by UpdateCameraList.
        /// </summary>
        private readonly List<VideoCamera> _videoCameras = new List<VideoCamera>();

        /// <summary>
        /// Static, so shared by every instance of the view; guards _videoCameras and the mode flags
        /// between UI handlers and the frame callback.
        /// </summary>
        private static readonly object _lockObj = new();
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays referenced while the view
        /// lives; a delegate held only by unmanaged code can be garbage collected.
        /// </summary>
        CamKitNeoImport.FramesArrivedCallback callback;
        bool _align_mode;
        bool _tracking_mode;
        /// <summary>
        /// Kept in a field for the same reason as callback.
        /// </summary>
        CamKitNeoImport.DeviceWatcherCallback deviceWatcherCallback;
        /// <summary>
        /// Frame-rate state shared by all instances: _sw times the current window, _acc_frames
        /// counts frames in it, and fps holds the last computed rate.
        /// </summary>
        static Stopwatch _sw = new Stopwatch();
        static double _acc_frames = 0;
        public static double fps = 0;
        /// <summary>
        /// Wires things in order: bindings, filtered views and handlers first, then the native kit
        /// and its callbacks, and the DataContext last.
        /// </summary>
        public CameraFeedView()
        {
            InitializeComponent();

            // Bind the visibility of this UserControl to the DockView's visibility
            var binding = new Binding("Visibility")
            {
                Source = dockView
            };
            // Apply the binding to the UserControl's visibility property of dock panel
            dockPanel.SetBinding(UIElement.VisibilityProperty, binding);
            // Both the dock panel and this control report visibility changes, so the bottom row is
            // resized whenever either is shown or hidden.
            dockPanel.IsVisibleChanged += this.DockPanel_IsVisibleChanged;
            IsVisibleChanged += this.DockPanel_IsVisibleChanged;

            FilteredCameraEntities = new CollectionViewSource();
            FilteredActorEntities = new CollectionViewSource();
            Loaded += CameraFeedView_Loaded;
            Mediator.Instance.Register("ToggleTracking", ToggleTracking);

            // Accepts only SceneEntity items that carry a VideoCamera; any other item is filtered
            // out.
            FilteredCameraEntities.Filter += (s, e) =>
            {
                var entity = e.Item as SceneEntity;
                var camera = entity?.GetComponent<VideoCamera>();
                e.Accepted = camera != null;

            };
            FilteredActorEntities.Filter += (s, e) =>
            {
                var entity = e.Item as SceneEntity;
                var actor = entity?.GetComponent<Actor>();
                e.Accepted = actor != null;
            };
            // Runs OnCamera and ignores its Tracking3DControl parameter; it is enabled only when
            // the license quota has a "camera" entry and the outliner holds fewer items than that
            // quota, so with no entry the command stays disabled.
            AddCameraCommand = new RelayCommand<Tracking3DControl>(
                parameter => OnCamera(),
                param => LicenseModuleImport.Quota.TryGetValue("camera", out var quota) && outliner.Items.Count < quota
            );

            // Runs before any project Source is set; the list is filled once
            // Project.InstanceChanged fires.
            UpdateCameraList();
            Project.InstanceChanged += (sender, e) =>
            {
                DataContext = null; // Force rebinding
                if (Project.Instance != null)
                {
                    FilteredActorEntities.Source = Project.Instance._persistentEntities;
                    FilteredCameraEntities.Source = Project.Instance._persistentEntities;
                    UpdateCameraList();
                    var entities = Project.Instance._persistentEntities;
                    if (entities != null)
                    {
                        // Any change to the entity collection rebuilds the camera list; a new
                        // handler is added each time the project instance changes.
                        entities.CollectionChanged += (s, c) =>
                        {
                            UpdateCameraList();
                        };
                    }
                }

                DataContext = this;
            };
            // Callbacks are registered only after InitializeCamKit; from then on native code can
            // call OnFramesArrived and OnDevicesChanged.
            callback = OnFramesArrived;
            CamKitNeoImport.InitializeCamKit();
            CamKitNeoImport.SetFramesArrivedCallback(callback);

            deviceWatcherCallback = OnDevicesChanged;
            CamKitNeoImport.SetDeviceWatcherCallback(deviceWatcherCallback);

            DataContext = this;
           
        }

        /// <summary>
        /// Called by the native device watcher; it only broadcasts "CameraListChanged" so other
        /// listeners can react.
        /// </summary>
        private void OnDevicesChanged()
        {
            Mediator.Instance.Notify("CameraListChanged", null);
        }
        /// <summary>
        /// Whichever element raised the event, the row follows dockView's Visibility, not the
        /// sender's.
        /// </summary>
        void DockPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is UIElement element) // Ensure the sender is a UIElement
            {
                // Adjust bottom row height based on DockView visibility
                UpdateBottomRowHeight(dockView.Visibility);
            }
        }
        /// <summary>
        /// Shows the bottom row at the dock view's current height, or 100 when that height is still
        /// 0 (not yet measured), with a 50 minimum; hiding sets height and minimum to 0 so the row
        /// takes no space.
        /// </summary>
        void UpdateBottomRowHeight(Visibility visibility)
        {
            if (bottomRow is not null)
            {
                if (visibility == Visibility.Visible)
                {
                    bottomRow.Height = new GridLength(dockView.ActualHeight == 0 ? 100 : dockView.ActualHeight);
                    bottomRow.MinHeight = 50;
                }
                else
                {
                    bottomRow.Height = new GridLength(0);
                    bottomRow.MinHeight = 0;
                }
            }
        }

        /// <summary>
        /// Queues a command re-query at background priority so CanExecute states such as
        /// AddCameraCommand are re-evaluated; skipped while the app is closing or when there is no
        /// current Application.
        /// </summary>
        public static void DoEvents()
        {
            if (App.IsAppClosing)
                return;
            Application.Current?.Dispatcher.BeginInvoke(new Action(CommandManager.InvalidateRequerySuggested),
                DispatcherPriority.Background);
        }
        /// <summary>
        /// Handles the "ToggleTracking" message; the payload must be a boolean, and null is
        /// ignored. Under the lock it sets the mode, resets the capture plugin's IDs and clears
        /// Tracking on every actor, so tracking restarts from a clean state in both directions.
        /// </summary>
        void ToggleTracking(object mode)
        {
            if (mode is null)
                return;
            lock (_lockObj)
            {
                _tracking_mode = (bool)mode;
                Project.Instance.GetPlugin<OmniViewCapture>()?.ResetIDs();
                if (Project.Instance != null && FilteredActorEntities != null && FilteredActorEntities.View != null)
                {
                    foreach (var i in FilteredActorEntities.View)
                    {
                        var actor = ((SceneEntity)i).GetComponent<Actor>();
                        if (actor == null)
                            continue;
                        actor.Tracking = false;
                    }
                }
                // When tracking is turned on, any camera whose native pointer is still zero raises
                // a ten-second warning toast; tracking is enabled anyway.
                if (_tracking_mode)
                {
                    if (_videoCameras.All(cam => cam.cameraPtr != System.IntPtr.Zero) == false)
                    {
                        ToastNotificationData data = new();
                        data.Title = "Camera Not Running";
                        data.Message = "Not all cameras are running!";
                        data.Duration = 10;
                        data.ToastType = ToastType.Warning;
                        data.IconSource = "Alert";
                        Mediator.Instance.Notify("ShowToastNotification", data);
                    }
                }
            }
            DoEvents();

            // Turning tracking off also asks listeners to reset actors, after the lock is
            // released.
            if (!_tracking_mode)
            {
                Mediator.Instance.Notify("ResetActors", null);
            }
        }
        /// <summary>
        /// Does nothing except detach itself, so it runs at most once.
        /// </summary>
        void CameraFeedView_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe to avoid multiple executions
            this.Loaded -= CameraFeedView_Loaded;
        }
        /// <summary>
        /// Called with numCameras native camera handles behind cameras and a frameGetter passed on
        /// to the processing calls; a zero frameGetter drops the batch. It updates the fps counter,
        /// runs tracking under the lock if enabled, applies the results to actors outside the lock,
        /// then runs alignment under the lock if enabled.
        /// </summary>
        void OnFramesArrived(int numCameras, IntPtr cameras, IntPtr frameGetter, IntPtr user_data)
        {
            if (frameGetter == IntPtr.Zero)
                return;
            Actors? skeletons = null;
            // The rate is recomputed only once more than one second and more than ten frames have
            // accumulated; for example, 45 frames over 1.5 s gives fps 30, and then the window
            // restarts. The first call only starts the stopwatch.
            if (_sw.IsRunning)
            {
                var elapsedSeconds = _sw.Elapsed.TotalSeconds;
                _acc_frames++;
                if (elapsedSeconds > 1 && _acc_frames > 10)
                {
                    fps = _acc_frames / elapsedSeconds;
                    _sw.Restart();
                    _acc_frames = 0;
                }
            }
            else
            {
                _sw.Start();
                _acc_frames = 0;
            }
            lock (_lockObj)
            {
                if (_tracking_mode)
                {
                    // Skeleton and bounding-box drawing are requested only while at least one
                    // camera is visible.
                    var anyCamVisible = _videoCameras.Any(videoCamera => videoCamera.is_visible);

                    ProcessorFlags flags = new ProcessorFlags
                    {
                        drawSkeleton = (byte)(anyCamVisible ? 1 : 0),     // BOOL converted to byte
                        drawBoundingBox = (byte)(anyCamVisible ? 1 : 0),  // BOOL converted to byte
                        reserved = 1                         // Reserved field
                    };
                    // One calibration record per native camera, in native order; the handle array
                    // is copied out of unmanaged memory so each handle can be matched to a
                    // VideoCamera.
                    CalibrationDataStruct[] calibDatas = new CalibrationDataStruct[numCameras];
                    IntPtr[] cameraPtrs = new IntPtr[numCameras];
                    Marshal.Copy(cameras, cameraPtrs, 0, numCameras);
                    for (int i = 0; i < numCameras; i++)
                    {
                        // Find the corresponding camera in _videoCameras
                        var videoCamera = _videoCameras.Find(videoCamera => videoCamera.cameraPtr == cameraPtrs[i]);

                        // Allocate fixed-size arrays for Intrinsic and Extrinsic
                        calibDatas[i].Intrinsic = new double[14];
                        calibDatas[i].Extrinsic = new double[16];

                        // If a matching videoCamera is found, populate the Intrinsic and Extrinsic arrays
                        if (videoCamera != null && videoCamera.Calibration != null)
                        {
                            calibDatas[i].Intrinsic = videoCamera.Calibration;
                        }

                        // A camera with no match or no calibration keeps the zero-filled 14-value
                        // intrinsic, and one without an owner Transform keeps 16 zero extrinsic
                        // values.
                        var t = videoCamera?.Owner.GetComponent<Transform>();
                        if (t != null)
                        {
                            calibDatas[i].Extrinsic = Transform.ConvertToDoubleArray(t.TransformM);
                        }
                    }

                    // Skeletons stay null when the plugin is absent, which skips the actor update
                    // below.
                    skeletons = Project.Instance.GetPlugin<OmniViewCapture>()?.ProcessFrames(numCameras, cameras, frameGetter, calibDatas, ref flags);
                }
            }

            if (skeletons.HasValue)
            {
                // Skeletons are paired with actors by position, so skeleton k drives the k-th
                // Actor component; with 3 actors, the skeleton at index 3 and any later ones are
                // skipped.
                var actorComponents = Project.Instance.GetComponents<Actor>().ToArray();
                foreach (var (skeletonIndex, skeleton) in skeletons.Value.skeletons.Index())
                {
                    // check each skeleton to see if it's registered with an actor
                    if (actorComponents is null || actorComponents.Length <= skeletonIndex)
                        continue;
                    var actor_component = actorComponents != null ? actorComponents[skeletonIndex] : null;
                    if (actor_component == null || Project.Instance == null)
                        continue;
                    // The Tracking flag follows the skeleton only in tracking mode; the code
                    // treats tracking_state 1 as tracked, and only then copies keypoints, raw
                    // keypoints and bones and updates the actor.
                    if (_tracking_mode)
                    {
                        actor_component.Tracking = (skeleton.tracking_state == 1);
                    }
                    if (skeleton.tracking_state == 1)
                    {
                        actor_component.keypoint_buffer = skeleton.keypoints;
                        actor_component.raw_keypoint_buffer = skeleton.raw_keypoints; 
                        actor_component.Bones = skeleton.bones;                   
                        actor_component.Update();

                        // The last byte of ikRig is overwritten with the skeleton index, so the
                        // rig records which skeleton fed it.
                        if (actor_component.ikRig is { })
                            // Store ID.
                            actor_component.ikRig[actor_component.ikRig.Length - 1] = (byte)skeletonIndex;
                    }
                }
            }
            lock (_lockObj)
            {
                // when setting the camera pose, re-organize camera transform list in OmniViewUI, according to NodeIdx,
                // otherwise, unpredictable behavior will happen
                if (_align_mode)
                {
                    // Builds calibration input like the tracking path but also keeps the matched
                    // VideoCamera per slot, so results can be written back to the right camera.
                    CalibrationDataStructs calibDatas = new CalibrationDataStructs();
                    IntPtr[] cameraPtrs = new IntPtr[numCameras];
                    Marshal.Copy(cameras, cameraPtrs, 0, numCameras);
                    VideoCamera[] videoCameras = new VideoCamera[numCameras];

                    for (int i = 0; i < numCameras; i++)
                    {
                        // Find the corresponding camera in _videoCameras
                        var videoCamera = _videoCameras.Find(videoCamera => videoCamera.cameraPtr == cameraPtrs[i]);

                        // Allocate fixed-size arrays for Intrinsic and Extrinsic
                        calibDatas.data[i].Intrinsic = new double[14];
                        calibDatas.data[i].Extrinsic = new double[16];

                        // If a matching videoCamera is found, populate the Intrinsic and Extrinsic arrays
                        if (videoCamera != null && videoCamera.Calibration != null)
                        {
                            calibDatas.data[i].Intrinsic = videoCamera.Calibration;
                            videoCameras[i] = videoCamera;
                        }
                    }

                    // The native call fills each slot's Extrinsic through the ref struct.
                    CalibrationModuleImport.ExtrinsicFrames(numCameras, cameras, frameGetter, ref calibDatas);
                    
                    // An all-zero extrinsic is treated as no result and leaves that camera's
                    // transform untouched; any non-zero value replaces its Transform matrix.
                    for (int i = 0; i < numCameras; i++)
                    {
                        if (videoCameras[i] != null)
                        {
                            bool hasNonZeroValue = false;
                            for (int j = 0; j < 16; j++)
                            {
                                if(calibDatas.data[i].Extrinsic[j] != 0)
                                {
                                    hasNonZeroValue = true; break;
                                }
                            }
                            if (hasNonZeroValue)
                            {
                                var t = videoCameras[i]?.Owner.GetComponent<Transform>();
                                if (t != null)
                                {
                                    t.TransformM = Transform.ConvertToMatrix4x4(calibDatas.data[i].Extrinsic);
                                }
                            }
                        }
                    }                    
                }
            }
        }

        void UpdateCameraList()
        {
            // Rebuilt from the filtered view, so _videoCameras holds exactly the entities that
            // have a VideoCamera; under the lock, as the frame callback reads it on its thread.
            lock (_lockObj)
            {
                _videoCameras.Clear();
                if (FilteredCameraEntities?.View != null)
                {
                    foreach (var entity in FilteredCameraEntities.View)
                    {
                        var videoCamera = ((SceneEntity)entity).GetComponent<VideoCamera>();
                        if (videoCamera != null)
                        {
                            _videoCameras.Add(videoCamera);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds an entity named after the outliner's current item count (for example "Camera 2"
        /// when two items are listed), attaches a VideoCamera, and adds it through the project's
        /// command; the last outliner item is then selected.
        /// </summary>
        void OnCamera()
        {
            var new_entity = new SceneEntity(null);
            new_entity.Name = "Camera " + outliner.Items.Count;
            var videoCamera = new VideoCamera(new_entity);
            new_entity.AddComponent(videoCamera);
            // Get the command from the ViewModel
            var addCameraCommand = Project.Instance.AddPersistentEntityCommand;

            // Check if the command can execute and then execute it
            addCameraCommand?.Execute(new_entity);
            if (outliner.Items.Count > 0)
            {
                outliner.SelectedItem = outliner.Items[outliner.Items.Count - 1];
            }
        }
        /// <summary>
        /// Each click flips align mode, and both directions reset the bundle adjustor. The marker
        /// size defaults to 0.25, or is the Calibration/OmniViewMarker setting divided by 100, so
        /// 25 gives 0.25; a non-numeric setting makes float.Parse throw.
        /// </summary>
        void OnAlign3D(object sender, MouseButtonEventArgs e)
        {
            lock (_lockObj)
            {
                float markerSize = 0.25f;
                var setting = AppSettings.Instance.Categories["Calibration"]?["OmniViewMarker"];
                if (setting != null)
                {
                    markerSize = float.Parse(setting.Value.ToString()) / 100.0f;
                }

                if (!_align_mode)
                {
                    CalibrationModuleImport.ResetBundleAdjustor(markerSize);
                    Logger.Log(MessageType.Info, $"Cameras Align 3D, marker size {markerSize}");
                }
                else
                {
                    CalibrationModuleImport.ResetBundleAdjustor(markerSize);
                    Logger.Log(MessageType.Info, "Cameras Aligned");
                }
                _align_mode = !_align_mode;
            }
        }

        /// <summary>
        /// Clicking a camera tile selects its owning entity in the outliner; any other sender or
        /// DataContext is ignored.
        /// </summary>
        private void OnCameraSelected(object sender, MouseButtonEventArgs e)
        {
            // Try to cast the sender to VideoCameraControl
            if (sender is VideoCameraControl videoCameraControl)
            {
                // Get the VideoCamera instance from the DataContext
                if (videoCameraControl.DataContext is VideoCamera videoCamera)
                {
                    // Select the corresponding item in the outliner
                    outliner.SelectedItem = videoCamera.Owner;
                }
            }
        }
        /// <summary>
        /// Clears any selection on mouse down, so the list box does not keep a selected item.
        /// </summary>
        void ListBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox?.SelectedItem is not null)
                listBox.SelectedItem = null;
        }
    }
}
