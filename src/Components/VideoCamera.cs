using CalvaVo.Utilities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVo.Components
{
    /// <summary>
    /// A webcam of the scene with its calibration. Only the device, its capability, the
    /// calibration and the GUID are saved; the device runs while the component is active.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class VideoCamera : Component
    {
        private CameraItem _camera;
        private string _cameraConfig;
        private double[] _calibration;
        private ImageSource _videoFrame;
        private byte[] _videoData;
        private bool _isLoading;
        private CameraItem[] _cameras = [];
        private string[] _resolutions = [];
        private bool _started;
        private bool _playback;

        /// <summary>
        /// The native handle the frames arrive with: non-zero while the device runs, and a file
        /// camera's handle while the CameraManager plays back through this camera.
        /// </summary>
        public IntPtr cameraPtr;
        /// <summary>
        /// Kept in a field so the delegate handed to native code is not collected while it is
        /// registered.
        /// </summary>
        public CamKitNeoImport.FrameArrivedCallback frameCallback;
        /// <summary>
        /// True while the camera feed shows the frames; the tracker then draws into them.
        /// </summary>
        public bool is_visible = true;

        public VideoCamera(SceneEntity owner) : base(owner)
        {
            frameCallback = OnFrameArrived;
        }

        /// <summary>
        /// Names the camera on the 3D page.
        /// </summary>
        [JsonProperty]
        public string GUID { get; set; } = Guid.NewGuid().ToString();

        [JsonProperty]
        public CameraItem Camera
        {
            get => _camera;
            set
            {
                if (_camera != value)
                {
                    _camera = value;
                    OnPropertyChanged(nameof(Camera));
                    OnPropertyChanged(nameof(CameraName));
                }
            }
        }

        /// <summary>
        /// The device's capability, e.g. "640x480@30".
        /// </summary>
        [JsonProperty]
        public string CameraConfig
        {
            get => _cameraConfig;
            set
            {
                if (_cameraConfig != value)
                {
                    _cameraConfig = value;
                    OnPropertyChanged(nameof(CameraConfig));
                }
            }
        }

        public string CameraName => Camera?.DisplayName;

        /// <summary>
        /// The intrinsics: a 3 x 3 camera matrix and five distortion terms; null until one is
        /// pasted or imported.
        /// </summary>
        [JsonProperty]
        public double[] Calibration
        {
            get => _calibration;
            set
            {
                _calibration = value;
                OnPropertyChanged(nameof(Calibration));
            }
        }

        /// <summary>
        /// The last frame; null while the camera is stopped.
        /// </summary>
        public ImageSource VideoFrame
        {
            get => _videoFrame;
            private set
            {
                if (_videoFrame != value)
                {
                    _videoFrame = value;
                    OnPropertyChanged(nameof(VideoFrame));
                }
            }
        }

        /// <summary>
        /// The last frame as JPEG, for the 3D page.
        /// </summary>
        public byte[] VideoData
        {
            get => _videoData;
            private set
            {
                _videoData = value;
                OnPropertyChanged(nameof(VideoData));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        /// <summary>
        /// The connected devices.
        /// </summary>
        public CameraItem[] Cameras
        {
            get => _cameras;
            private set
            {
                _cameras = value;
                OnPropertyChanged(nameof(Cameras));
            }
        }

        /// <summary>
        /// The capabilities of the selected device.
        /// </summary>
        public string[] Resolutions
        {
            get => _resolutions;
            private set
            {
                _resolutions = value;
                OnPropertyChanged(nameof(Resolutions));
            }
        }

        public override void Activate()
        {
            if (!IsEnabled)
                Mediator.Instance.Register("CameraListChanged", OnCameraListChanged);
            base.Activate();
            OnCameraListChanged(null);
            _ = StartCamera();
        }

        public override void Deactivate()
        {
            Mediator.Instance.Unregister("CameraListChanged", OnCameraListChanged);
            base.Deactivate();
            _ = StopCamera();
        }

        private void OnCameraListChanged(object _)
        {
            Task.Run(() => Cameras = CamKitNeoImport.GetCameraNames().Select(name => new CameraItem { Id = name }).ToArray());
        }

        public async Task OnSelectCamera(CameraItem camera)
        {
            IsLoading = true;
            await Stop();
            Camera = camera;
            await Start();
            IsLoading = false;
        }

        /// <summary>
        /// A running camera restarts with the new capability.
        /// </summary>
        public async Task OnSelectResolution(string config)
        {
            IsLoading = true;
            CameraConfig = config;
            if (_started)
            {
                await Stop();
                await Start();
            }
            IsLoading = false;
        }

        public async Task StartCamera()
        {
            IsLoading = true;
            await Start();
            IsLoading = false;
        }

        public async Task StopCamera()
        {
            IsLoading = true;
            await Stop();
            IsLoading = false;
        }

        /// <summary>
        /// Keeps the capability when the device offers it, and takes the device's first one
        /// otherwise.
        /// </summary>
        private async Task Start()
        {
            if (Camera == null || _started)
                return;
            _started = true;
            string camera = Camera.Id;
            string[] capabilities = await Task.Run(() => CamKitNeoImport.GetCameraCapabilities(camera));
            Resolutions = capabilities;
            if (capabilities.Length > 0 && !capabilities.Contains(CameraConfig))
                CameraConfig = capabilities[0];
            string config = CameraConfig;
            cameraPtr = await Task.Run(() => CamKitNeoImport.StartCamera(camera, config, frameCallback, IntPtr.Zero));
            if (cameraPtr == IntPtr.Zero)
            {
                _started = false;
                Logger.Log(MessageType.Error, $"Camera {CameraName} could not be started");
            }
        }

        private async Task Stop()
        {
            if (_started)
            {
                _started = false;
                string camera = Camera.Id;
                // Cleared first, so frames still on their way are dropped.
                cameraPtr = IntPtr.Zero;
                await Task.Run(() => CamKitNeoImport.StopCamera(camera, frameCallback, IntPtr.Zero));
            }
            VideoFrame = null;
            VideoData = null;
        }

        /// <summary>
        /// While the CameraManager plays back, the frames come from the file camera in cameraPtr and
        /// the device's own frames are dropped.
        /// </summary>
        public void SetState(bool playback)
        {
            _playback = playback;
        }

        /// <summary>
        /// Called on a native thread; the buffer is only valid during the call, so it is copied
        /// before anything else.
        /// </summary>
        private void OnFrameArrived(IntPtr camera, IntPtr frameGetter, IntPtr user)
        {
            if (frameGetter == IntPtr.Zero || cameraPtr == IntPtr.Zero || (_playback && camera != cameraPtr))
                return;

            var getFrame = Marshal.GetDelegateForFunctionPointer<CamKitNeoImport.GetFrameFunc>(frameGetter);
            DecodedFrame frame = getFrame(camera, 0);
            if (frame.buffer == IntPtr.Zero || frame.width <= 0 || frame.height <= 0)
                return;

            // Bgr24: three bytes per pixel, no row padding.
            int stride = frame.width * 3;
            byte[] pixels = new byte[stride * frame.height];
            Marshal.Copy(frame.buffer, pixels, 0, pixels.Length);

            // Queued rather than waited for, so a native call that waits for this callback never
            // waits on the UI thread; frames queued before a stop find cameraPtr cleared.
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                if (cameraPtr == IntPtr.Zero)
                    return;
                // The bitmap is reused while the size stays, so bindings keep the same instance.
                if (VideoFrame is not WriteableBitmap bitmap || bitmap.PixelWidth != frame.width || bitmap.PixelHeight != frame.height)
                {
                    bitmap = new WriteableBitmap(frame.width, frame.height, 96, 96, PixelFormats.Bgr24, null);
                    VideoFrame = bitmap;
                }
                bitmap.WritePixels(new Int32Rect(0, 0, frame.width, frame.height), pixels, stride, 0);
            });

            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(frame.width, frame.height, 96, 96, PixelFormats.Bgr24, null, pixels, stride)));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            VideoData = stream.ToArray();
        }
    }
}
