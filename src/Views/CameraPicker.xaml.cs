/*
 * Dialog window that lists native cameras, lets the user pick a camera and a capability string,
 * and shows a live preview through the functions imported from CamKitNeoImport. Camera enumeration
 * and capability queries run on background tasks, and their results are applied to the bound
 * collections on the UI dispatcher. A device-watcher callback registered in the constructor
 * rebuilds the camera list when devices change, while the selection handlers stop and restart
 * native capture. Frames arrive through frameCallback, are copied out of native memory and written
 * into a WriteableBitmap on the UI thread. Closing unregisters the watcher and stops the selected
 * camera.
 */
using Microsoft.Web.WebView2.Core;
using CalvaVo.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Application = System.Windows.Application;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using static CalvaVo.Utilities.CamKitNeoImport;

namespace CalvaVo.Views
{
    public partial class CameraPicker : Window
    {
        private ObservableCollection<ComboBoxItem> Cameras { get; } = new();
        private ObservableCollection<ComboBoxItem> Resolutions { get; } = new();
        public event EventHandler? OnCameraAdded;

        /// <summary>
        /// The delegates are held in fields so they stay reachable while native code keeps their
        /// function pointers; a delegate reclaimed by the garbage collector would leave native code
        /// calling into freed thunks.
        /// </summary>
        private FrameArrivedCallback frameCallback;
        private DeviceWatcherCallback deviceWatcherCallback;
        /// <summary>
        /// Recreated whenever an incoming frame's size differs from it, and reused otherwise.
        /// </summary>
        private WriteableBitmap writableBitmap;

        public CameraPicker()
        {
            InitializeComponent();
            Loaded += CameraPicker_Loaded;

            frameCallback = new FrameArrivedCallback(OnNewVideoFrame);
            camList.ItemsSource = Cameras;
            resList.ItemsSource = Resolutions;

            deviceWatcherCallback = new DeviceWatcherCallback(OnDevicesChanged);
            // Registered at construction, so device changes can rebuild the list even before
            // Loaded runs.
            SetDeviceWatcherCallback(deviceWatcherCallback);
        }

        private void OnDevicesChanged()
        {
            // Enumeration runs on the thread pool, and only the list rebuild is marshalled to the
            // dispatcher because Cameras is bound to camList.
            Task.Run(() =>
            {
                var cam_names = GetCameraNames();

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Detached during the rebuild so that clearing and reselecting items does not
                    // fire OnCameraSelected, which would stop and restart capture.
                    camList.SelectionChanged -= OnCameraSelected;

                    // The full device string is captured before Clear because the old ComboBoxItem
                    // objects are discarded and the match below is made on DataContext.
                    var cam_name = (camList.SelectedItem as ComboBoxItem)?.DataContext?.ToString();

                    Cameras.Clear();

                    foreach (var item in cam_names)
                    {
                        // Display text is the device string up to its first '@' followed by a
                        // SHA-256 hash of the whole string; the untouched string stays in
                        // DataContext for the native calls.
                        var it = new ComboBoxItem
                        {
                            Content = item.Substring(0, item.IndexOf("@")) + Utilities.Utilities.GenerateSha256Hash(item),
                            DataContext = item
                        };

                        Cameras.Add(it);
                    }

                    camList.ItemsSource = Cameras;

                    // reselect previous item.
                    foreach (var item in camList.Items)
                    {
                        if (item is ComboBoxItem comboItem)
                        {
                            var live_name = comboItem.DataContext?.ToString();

                            if (live_name == cam_name)
                            {
                                camList.SelectedItem = item;
                                break;
                            }
                        }
                    }

                    camList.SelectionChanged += OnCameraSelected;
                });
            });
        }

        private void CameraPicker_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed at once so the initial enumeration runs only on the first Loaded event.
            this.Loaded -= CameraPicker_Loaded;

            Cameras.Clear();

            Task.Run(() =>
            {
                var cam_names = GetCameraNames();

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Cleared again on the dispatcher because a device-change rebuild could have
                    // filled the list between the first Clear and this point.
                    Cameras.Clear();

                    foreach (var item in cam_names)
                    {
                        var it = new ComboBoxItem
                        {
                            Content = item.Substring(0, item.IndexOf("@")) + Utilities.Utilities.GenerateSha256Hash(item),
                            DataContext = item
                        };

                        Cameras.Add(it);
                    }

                    camList.ItemsSource = Cameras;
                });
            });
        }

        private void OnAddCamera(object sender, RoutedEventArgs e)
        {
            // Listeners are raised before Close, and the EventArgs carry no camera data.
            OnCameraAdded?.Invoke(this, new EventArgs());
            this.Close();
        }

        private async void OnCameraSelected(object sender, SelectionChangedEventArgs e)
        {
            var cam_name = (camList.SelectedItem as ComboBoxItem)?.DataContext?.ToString();

            if (cam_name != null)
            {
                var cap_list = new string[] {};
                
                // The capability query runs off the UI thread, and the assignment inside the
                // lambda replaces the empty default; the continuation resumes on the UI thread,
                // where Resolutions is updated.
                await Task.Run(() => cap_list = GetCameraCapabilities(cam_name));

                Resolutions.Clear();

                foreach (var item in cap_list)
                {
                    Resolutions.Add(new ComboBoxItem
                    {
                        Content = item
                    });
                }

                // Detached while the index is set, so resList_SelectionChanged does not start the
                // same camera on its own task while this handler starts it below.
                resList.SelectionChanged -= resList_SelectionChanged;
                resList.SelectedIndex = 0;
                resList.SelectionChanged += resList_SelectionChanged;

                var cam_cap = (resList.SelectedItem as ComboBoxItem)?.Content?.ToString();

                if (cam_cap != null)
                {
                    // When switching, RemovedItems holds the previously selected camera; stopping
                    // it and starting the new one inside a single task keeps the stop ahead of the
                    // start.
                    if (e.RemovedItems.Count > 0)
                    {
                        var old_cam_name = (e.RemovedItems[0] as ComboBoxItem)?.DataContext?.ToString();

                        if (old_cam_name != null)
                        {
                            await Task.Run(() =>
                            {
                                StopCamera(old_cam_name, frameCallback, IntPtr.Zero);
                                StartCamera(cam_name, cam_cap, frameCallback, IntPtr.Zero);
                            });
                        }
                    }
                    else
                    {
                        // The first selection after opening has nothing removed, so it only starts
                        // the new camera.
                        await Task.Run(() => StartCamera(cam_name, cam_cap, frameCallback, IntPtr.Zero));
                    }
                }
            }
        }

        /// <summary>
        /// Changing the capability restarts the same camera with the new string; stop and start
        /// share one task so they run in order.
        /// </summary>
        private async void resList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cam_name = (camList.SelectedItem as ComboBoxItem)?.DataContext?.ToString();
            var cam_cap = (resList.SelectedItem as ComboBoxItem)?.Content?.ToString();

            if (cam_name != null && cam_cap != null)
            {
                await Task.Run(() =>
                {
                    StopCamera(cam_name, frameCallback, IntPtr.Zero);
                    StartCamera(cam_name, cam_cap, frameCallback, IntPtr.Zero);
                });
            }
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Passing null unregisters the device watcher first, so no list rebuild is scheduled
            // while the window is closing.
            deviceWatcherCallback = null;
            SetDeviceWatcherCallback(deviceWatcherCallback);

            var cam_name = (camList.SelectedItem as ComboBoxItem)?.DataContext?.ToString();

            if (cam_name == null)
            {
                return;
            }

            // Runs synchronously on the UI thread, unlike the other StopCamera calls, so capture
            // has stopped before the Closing handler returns.
            StopCamera(cam_name, frameCallback, IntPtr.Zero);
        }

        public void InitializeWriteableBitmap(int width, int height)
        {
            // Bgr24 at 96 DPI matches the three bytes per pixel copied in OnNewVideoFrame; e.g. a
            // 640×480 frame fills 921,600 bytes.
            writableBitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null);

            // set the writable bitmap as the source of the image pane.
            videoImage.Source = writableBitmap;
        }

        /// <summary>
        /// Called by native code through frameCallback; it fetches the frame through the supplied
        /// getter function pointer, copies it, and hands the copy to the dispatcher.
        /// </summary>
        public void OnNewVideoFrame(nint camera, nint frameGetter, nint user_data)
        {
            var getFrame = Marshal.GetDelegateForFunctionPointer<GetFrameFunc>(frameGetter);
            DecodedFrame? decodedFrame = getFrame(camera, 0);

            // No value means no decoded frame, so the callback returns without touching the
            // bitmap.
            if (!decodedFrame.HasValue)
            {
                return;
            }

            // get the decoded frame properties
            var width = decodedFrame.Value.width;
            var height = decodedFrame.Value.height;

            // copy the unmanaged memory into a managed space.
            byte[] bgrFrame = new byte[width * height * 3];
            // The native buffer is copied into a managed array before dispatching, so the
            // UI-thread work does not read native memory after this point.
            Marshal.Copy(decodedFrame.Value.buffer, bgrFrame, 0, width * height * 3);

            // Process the decoded frame on the ui thread.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // check if a writeable bitmap needs to be initialized.
                if (writableBitmap == null || writableBitmap.PixelWidth != width || writableBitmap.PixelHeight != height)
                {
                    InitializeWriteableBitmap(width, height);
                }

                try
                {
                    // Lock is paired with the Unlock in finally, so the back buffer is released
                    // even if the copy throws.
                    writableBitmap?.Lock();

                    if (writableBitmap != null)
                    {
                        // get the writable bitmap unmanaged memory handle
                        var backBuffer = writableBitmap.BackBuffer;

                        // copy back the decoded frame onto the ui thread.
                        Marshal.Copy(bgrFrame, 0, backBuffer, width * height * 3);

                        // indicate what area of the bitmap needs to be updated.
                        writableBitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
                    }
                }
                finally
                {
                    // unlocking triggers updating the display.
                    writableBitmap?.Unlock();
                }
            });
        }
    }
}
