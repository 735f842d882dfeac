using CalvaVo.Utilities;
using Newtonsoft.Json;
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalvaVo.Components
{
    /// <summary>
    /// One track of the CameraManager: a webcam or a video file. Only the source is saved; the live
    /// camera, the native handle and the previews are rebuilt when the manager activates.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class VideoTrack : ViewModelBase
    {
        private string _name;
        private VideoSourceType _sourceType;
        private string _filePath;
        private string _cameraId;
        private string _cameraConfig;
        private bool _isMuted;
        private VideoCamera _liveCamera;
        private BitmapSource _filePreviewFrame;
        private double _fileDurationSeconds;
        private string _activeRecordingPath;

        [JsonProperty]
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        [JsonProperty]
        public VideoSourceType SourceType
        {
            get => _sourceType;
            set
            {
                if (_sourceType != value)
                {
                    _sourceType = value;
                    OnPropertyChanged(nameof(SourceType));
                    OnPropertyChanged(nameof(IsVideoTrackWebcam));
                    OnPropertyChanged(nameof(IsVideoTrackFile));
                    OnPropertyChanged(nameof(PreviewFrame));
                }
            }
        }

        [JsonProperty]
        public string FilePath
        {
            get => _filePath;
            set
            {
                if (_filePath != value)
                {
                    _filePath = value;
                    OnPropertyChanged(nameof(FilePath));
                }
            }
        }

        /// <summary>
        /// The webcam as "Name@id"; a recorded file keeps the id of the webcam it came from.
        /// </summary>
        [JsonProperty]
        public string CameraId
        {
            get => _cameraId;
            set
            {
                if (_cameraId != value)
                {
                    _cameraId = value;
                    OnPropertyChanged(nameof(CameraId));
                    OnPropertyChanged(nameof(SelectedCamera));
                    OnPropertyChanged(nameof(Resolutions));
                }
            }
        }

        /// <summary>
        /// The webcam's capability, e.g. "640x480@30".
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
                    OnPropertyChanged(nameof(SelectedResolution));
                }
            }
        }

        /// <summary>
        /// A muted track is neither played back nor recorded.
        /// </summary>
        [JsonProperty]
        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                if (_isMuted != value)
                {
                    _isMuted = value;
                    OnPropertyChanged(nameof(IsMuted));
                }
            }
        }

        public VideoCamera LiveCamera
        {
            get => _liveCamera;
            set
            {
                if (_liveCamera != value)
                {
                    _liveCamera = value;
                    OnPropertyChanged(nameof(LiveCamera));
                    OnPropertyChanged(nameof(PreviewFrame));
                }
            }
        }

        public IntPtr PlaybackCameraPtr { get; set; }

        /// <summary>
        /// The live frame of a webcam track, the file's preview for a file track.
        /// </summary>
        public ImageSource PreviewFrame => SourceType == VideoSourceType.Webcam ? LiveCamera?.VideoFrame : FilePreviewFrame;

        public BitmapSource FilePreviewFrame
        {
            get => _filePreviewFrame;
            set
            {
                if (_filePreviewFrame != value)
                {
                    _filePreviewFrame = value;
                    OnPropertyChanged(nameof(FilePreviewFrame));
                    OnPropertyChanged(nameof(PreviewFrame));
                }
            }
        }

        public double FileDurationSeconds
        {
            get => _fileDurationSeconds;
            set
            {
                if (_fileDurationSeconds != value)
                {
                    _fileDurationSeconds = value;
                    OnPropertyChanged(nameof(FileDurationSeconds));
                }
            }
        }

        /// <summary>
        /// The file being recorded from this track; null when not recording.
        /// </summary>
        public string ActiveRecordingPath
        {
            get => _activeRecordingPath;
            set
            {
                if (_activeRecordingPath != value)
                {
                    _activeRecordingPath = value;
                    OnPropertyChanged(nameof(ActiveRecordingPath));
                }
            }
        }

        public bool IsVideoTrackWebcam => SourceType == VideoSourceType.Webcam;

        public bool IsVideoTrackFile => SourceType == VideoSourceType.File;

        /// <summary>
        /// CameraItem is a record, so a new item with the same id matches the one in the list. The
        /// null a combo box writes back while its list is refilled is ignored.
        /// </summary>
        public CameraItem SelectedCamera
        {
            get => CameraId == null ? null : new CameraItem { Id = CameraId };
            set
            {
                if (value != null)
                    CameraId = value.Id;
            }
        }

        public string[] Resolutions => CameraId == null ? Array.Empty<string>() : CamKitNeoImport.GetCameraCapabilities(CameraId);

        public string SelectedResolution
        {
            get => CameraConfig;
            set
            {
                if (value != null)
                    CameraConfig = value;
            }
        }
    }
}
