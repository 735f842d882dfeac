using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using CalvaVo.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net.Mime;
using System.Numerics;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace CalvaVo.Components
{
    /// <summary>
    /// Multi-camera video manager. Owns a collection of VideoTrack instances,
    /// each backed by its own VideoCamera component and native NeoCam handle.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class CameraManager : Component
    {
        /// <summary>
        /// Tracks are serialized with the scene. Native handles and live cameras are rebuilt in
        /// Activate.
        /// </summary>
        [JsonProperty]
        public ObservableCollection<VideoTrack> Tracks { get; } = new();

        // ── Application-level path (not per-scene) ────────────────────

        /// <summary>
        /// Directory where recordings from all scenes are saved.
        /// Default: ~/Documents/CalvaVo/VideoCaptures
        /// </summary>
        [JsonProperty]
        public string RecordingOutputPath
        {
            get => _recordingOutputPath;
            set
            {
                // Assigning the same path raises no change notification.
                if (_recordingOutputPath != value)
                {
                    _recordingOutputPath = value;
                    OnPropertyChanged(nameof(RecordingOutputPath));
                }
            }
        }
        /// <summary>
        /// The default is under the user's Documents folder, in CalvaVo\VideoCaptures.
        /// </summary>
        private string _recordingOutputPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CalvaVo", "VideoCaptures");

        // ── Available cameras shared across all tracks ────────────────
        public ObservableCollection<CameraItem> AvailableCameras { get; } = new();

        /// <summary>Constructor for creating a new CameraManager</summary>
        public CameraManager(SceneEntity owner) : base(owner) { }

        /// <summary>Default constructor for deserialization</summary>
        [JsonConstructor]
        private CameraManager() : base(new SceneEntity(null)) { }

        public ICommand AddTrackCommand { get; private set; }
        public ICommand RemoveTrackCommand { get; private set; }
        public ICommand LoadFileCommand { get; private set; }
        public ICommand ClearSourceCommand { get; private set; }
        public ICommand MoveTrackUpCommand { get; private set; }
        public ICommand MoveTrackDownCommand { get; private set; }

        public override void Activate()
        {
            base.Activate();
            InitCommands();
            InitPlaybackCommands();

            RefreshAvailableCameras();
            foreach (var track in Tracks)
	        {
                // On activation, webcam tracks get a new live camera. File tracks only get a
                // thumbnail, and only if their file still exists.
                if (track.SourceType == VideoSourceType.Webcam)
                    ActivateWebcamTrack(track);
                else if (track.SourceType == VideoSourceType.File
                         && !string.IsNullOrEmpty(track.FilePath)
                         && File.Exists(track.FilePath))
                    _ = LoadFileThumbnailAsync(track);
	        }

            Mediator.Instance.Register("CameraListChanged", _ => RefreshAvailableCameras());
            InitRecordingCommands();
        }

        public override void Deactivate()
        {
            base.Deactivate();
            // A running recording is stopped and catalogued while its cameras still run.
            StopRecording();
            // Playback is stopped before the tracks are torn down, so mapped components get their
            // handles back first.
            StopPlaybackOnDeactivate();
            foreach (var track in Tracks)
                DeactivateTrack(track);
            // Tracks are emptied after every native handle has been released.
            Tracks.Clear();
        }

        // ── Per-track lifecycle ───────────────────────────────────────

        private void ActivateWebcamTrack(VideoTrack track)
        {
            // Each webcam track gets its own detached entity and VideoCamera, so every track owns
            // its own native camera handle.
            var ownerEntity = new SceneEntity(null) { Name = "CameraManager_" + track.Name };
            var cam = new VideoCamera(ownerEntity);
            ownerEntity.AddComponent(cam);

            if (track.CameraId != null)
                cam.Camera = new CameraItem { Id = track.CameraId };
            if (track.CameraConfig != null)
                cam.CameraConfig = track.CameraConfig;

            track.LiveCamera = cam;

            // Forward frame changes to the track's PreviewFrame
            cam.PropertyChanged += (s, e) =>
            {
                // Only VideoFrame changes are passed on, raised as PreviewFrame on the track.
                if (e.PropertyName == nameof(VideoCamera.VideoFrame))
                    track.OnPropertyChanged(nameof(VideoTrack.PreviewFrame));
            };

            cam.Activate();
        }

        private void DeactivateTrack(VideoTrack track)
        {
            track.LiveCamera?.Deactivate();
            track.LiveCamera = null;

            if (track.PlaybackCameraPtr != IntPtr.Zero)
            {
                CamKitNeoImport.CloseVideoFile(track.PlaybackCameraPtr);
                track.PlaybackCameraPtr = IntPtr.Zero;
            }
        }

        private void RefreshAvailableCameras()
        {
            // Camera enumeration runs on the thread pool. The list is replaced on the dispatcher
            // because AvailableCameras is bound on the UI thread.
            _ = Task.Run(() =>
            {
                string[] names = CamKitNeoImport.GetCameraNames();
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    AvailableCameras.Clear();
                    foreach (var name in names)
                        AvailableCameras.Add(new CameraItem { Id = name });
                });
            });
        }

        // ── Command setup ─────────────────────────────────────────────

        private void InitCommands()
        {
            // Add a new empty track
            AddTrackCommand = new RelayCommand<object>(_ =>
            {
                // The default name uses the current count plus one. With two tracks present, the
                // new one is "Camera 3".
                var track = new VideoTrack { Name = $"Camera {Tracks.Count + 1}" };
                Tracks.Add(track);
                Project.UndoRedo.Add(new UndoRedoAction(
                    () => { DeactivateTrack(track); Tracks.Remove(track); },
                    () => { Tracks.Add(track); if (track.SourceType == VideoSourceType.Webcam) ActivateWebcamTrack(track); },
                    "Add " + track.Name));
            });

            // Remove a track
            RemoveTrackCommand = new RelayCommand<VideoTrack>(track =>
            {
                if (track == null) return;
                // The index is captured before removal. Undo inserts at that index, capped at the
                // current count in case the list has since shrunk, and restarts a webcam.
                int idx = Tracks.IndexOf(track);
                DeactivateTrack(track);
                Tracks.Remove(track);
                Project.UndoRedo.Add(new UndoRedoAction(
                    () => { Tracks.Insert(Math.Min(idx, Tracks.Count), track); if (track.SourceType == VideoSourceType.Webcam) ActivateWebcamTrack(track); },
                    () => { DeactivateTrack(track); Tracks.Remove(track); },
                    "Remove " + track.Name));
            });

            // Load a video file for a track (shows file picker)
            LoadFileCommand = new RelayCommand<VideoTrack>(track =>
            {
                if (track == null) return;

                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Video Files (*.mp4;*.mov;*.avi;*.mkv)|*.mp4;*.mov;*.avi;*.mkv|All Files (*.*)|*.*",
                    Title  = "Load Video File"
                };
                if (dlg.ShowDialog() != true) return;

                // The prior source is captured as a tuple so undo can put it back, restarting a
                // webcam.
                var old = (track.SourceType, track.FilePath, track.CameraId, track.CameraConfig);

                // Release live webcam if switching away from one
                track.LiveCamera?.Deactivate();
                track.LiveCamera = null;
                // Switching to a file clears the webcam identity and configuration, so activation
                // does not bring the webcam back.
                track.CameraId   = null;
                track.CameraConfig = null;

                track.FilePath   = dlg.FileName;
                track.SourceType = VideoSourceType.File;

                _ = LoadFileThumbnailAsync(track);

                Project.UndoRedo.Add(new UndoRedoAction(
                    () => { track.SourceType = old.SourceType; track.FilePath = old.FilePath; track.CameraId = old.CameraId; track.CameraConfig = old.CameraConfig; if (old.SourceType == VideoSourceType.Webcam) ActivateWebcamTrack(track); },
                    () => { DeactivateTrack(track); track.CameraId = null; track.CameraConfig = null; track.FilePath = dlg.FileName; track.SourceType = VideoSourceType.File; },
                    "Load file on " + track.Name));
            });

            // Clear a track source (set to none)
            ClearSourceCommand = new RelayCommand<VideoTrack>(track =>
            {
                if (track == null) return;
                DeactivateTrack(track);
                track.SourceType = VideoSourceType.None;
                track.CameraId   = null;
                track.CameraConfig = null;
                track.FilePath   = null;
            });

            // Reorder tracks
            MoveTrackUpCommand = new RelayCommand<VideoTrack>(track =>
            {
                if (track == null) return;
                int i = Tracks.IndexOf(track);
                if (i > 0) Tracks.Move(i, i - 1);
            });

            MoveTrackDownCommand = new RelayCommand<VideoTrack>(track =>
            {
                if (track == null) return;
                int i = Tracks.IndexOf(track);
                if (i < Tracks.Count - 1) Tracks.Move(i, i + 1);
            });
        }

        /// <summary>Selects a webcam for the given track and activates it.</summary>
        public async Task SelectCamera(VideoTrack track, CameraItem camera)
        {
            // If the track has no live camera, it is switched to webcam and a camera is created
            // with the chosen id. If it already has one, the selection is handed to that camera
            // instead.
            if (track.SourceType != VideoSourceType.Webcam || track.LiveCamera == null)
            {
                // No live camera yet: switch the track to webcam and activate it.
                if (track.LiveCamera == null)
                {
                    track.SourceType = VideoSourceType.Webcam;
                    track.CameraId = camera.Id;
                    ActivateWebcamTrack(track);
                    return;
                }
            }

            track.CameraId = camera.Id;
            await track.LiveCamera.OnSelectCamera(camera);
            // The configuration is read back after selection, because the camera may settle on a
            // different resolution than the one stored.
            track.CameraConfig = track.LiveCamera.CameraConfig;
        }

        /// <summary>Applies a resolution to a live camera track.</summary>
        public async Task SelectResolution(VideoTrack track, string config)
        {
            if (track.LiveCamera == null) return;
            track.CameraConfig = config;
            await track.LiveCamera.OnSelectResolution(config);
        }

        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each character that is invalid in a file name is replaced with an underscore. For
            // example, "Cam:1" becomes "Cam_1".
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
        // ── Playback state ────────────────────────────────────────────

        private bool _isPlaying;
        private bool _isPaused;

        /// <summary>True while the playback loop is running (playing or paused).</summary>
        public bool IsPlaying
        {
            get => _isPlaying;
            // Changing IsPlaying also raises the Can* properties, so command buttons bound to them
            // refresh.
            private set { if (_isPlaying == value) return; _isPlaying = value; OnPropertyChanged(nameof(IsPlaying)); OnPropertyChanged(nameof(CanPlay)); OnPropertyChanged(nameof(CanPause)); OnPropertyChanged(nameof(CanStop)); }
        }

        /// <summary>True while playback is paused (IsPlaying must also be true).</summary>
        public bool IsPaused
        {
            get => _isPaused;
            private set { if (_isPaused == value) return; _isPaused = value; OnPropertyChanged(nameof(IsPaused)); OnPropertyChanged(nameof(CanPlay)); OnPropertyChanged(nameof(CanPause)); }
        }

        private DispatcherTimer _positionTimer;
        /// <summary>The loop rate Play started with; a step moves one frame at it.</summary>
        private double _playbackFps = 60.0;
        private double _playbackDurationSeconds;
        private double _playbackPositionSeconds;
        private bool _isRecording;

        /// <summary>Total duration of the longest playback track in seconds.</summary>
        public double PlaybackDurationSeconds
        {
            get => _playbackDurationSeconds;
            private set
            {
                // Duration changes smaller than 0.01 s are ignored and raise no notification.
                if (Math.Abs(_playbackDurationSeconds - value) > 0.01)
                { _playbackDurationSeconds = value; OnPropertyChanged(nameof(PlaybackDurationSeconds)); }
            }
        }

        /// <summary>True while the position slider is being dragged.</summary>
        public bool IsScrubbing { get; set; }

        /// <summary>Automatically loop back to zero when playback reaches the end.</summary>
        public bool IsLooping { get => _isLooping; set { if (_isLooping == value) return; _isLooping = value; OnPropertyChanged(nameof(IsLooping)); } }
        private bool _isLooping = true;

        /// <summary>Current playback position in seconds.</summary>
        public double PlaybackPositionSeconds
        {
            get => _playbackPositionSeconds;
            private set
            {
                // Position changes below 1 ms are dropped, so repeated ticks at the same time
                // raise no notifications.
                if (Math.Abs(_playbackPositionSeconds - value) < 0.001) return;
                _playbackPositionSeconds = value;
                OnPropertyChanged(nameof(PlaybackPositionSeconds));
                OnPropertyChanged(nameof(PlaybackPositionDisplay));
            }
        }

        /// <summary>Position formatted as m:ss.f</summary>
        public string PlaybackPositionDisplay
            => TimeSpan.FromSeconds(PlaybackPositionSeconds).ToString(@"m\:ss\.f");

        /// <summary>
        /// Play is enabled when stopped or paused, Pause only while actually running, and Stop
        /// while running or paused.
        /// </summary>
        public bool CanPlay  => !_isPlaying || _isPaused;
        public bool CanPause => _isPlaying && !_isPaused;
        public bool CanStop  => _isPlaying || _isPaused;

        public ICommand PlayCommand  { get; private set; }
        public ICommand PauseCommand { get; private set; }
        public ICommand StopCommand  { get; private set; }
        public ICommand TogglePlayPauseCommand { get; private set; }
        public ICommand PlayFromStartCommand   { get; private set; }
        public ICommand StepBackCommand        { get; private set; }
        public ICommand StepForwardCommand     { get; private set; }

        // ── Command init ──────────────────────────────────────────────

        internal void InitPlaybackCommands()
        {
            PlayCommand  = new RelayCommand<object>(_ => Play(),  _ => CanPlay);
            PauseCommand = new RelayCommand<object>(_ => Pause(), _ => CanPause);
            StopCommand  = new RelayCommand<object>(_ => Stop(),  _ => CanStop);
            TogglePlayPauseCommand = new RelayCommand<object>(_ => { if (CanPause) Pause(); else Play(); });
            PlayFromStartCommand   = new RelayCommand<object>(_ => { SeekTo(0); Play(); });
            StepBackCommand        = new RelayCommand<object>(_ => SeekTo(PlaybackPositionSeconds - 1.0 / _playbackFps), _ => CanStop);
            StepForwardCommand     = new RelayCommand<object>(_ => SeekTo(PlaybackPositionSeconds + 1.0 / _playbackFps), _ => CanStop);
        }

        // ── Transport ─────────────────────────────────────────────────

        /// <summary>
        /// Starts or resumes multi-camera playback.
        /// All unmuted file tracks are opened simultaneously, their camera mappings
        /// are set up, and the native playback loop is started at the frame rate
        /// of the first opened file (60 fps if it reports none).
        /// </summary>
        private void Play()
        {
            // ── Resume ────────────────────────────────────────────────
            if (_isPlaying && _isPaused)
            {
                // Resuming reuses the files and mappings that are already open. Only the native
                // loop and the timer restart.
                CamKitNeoImport.ResumePlaybackLoop();
                _positionTimer?.Start();
                IsPaused = false;
                IsPlaying = true;
                return;
            }

            // A call while already playing (and not paused) does nothing, so files are never
            // opened twice.
            if (_isPlaying) return;

            // ── Collect eligible tracks ───────────────────────────────
            var fileTracks = Tracks
                .Where(t => t.SourceType == VideoSourceType.File
                         && !t.IsMuted
                         && !string.IsNullOrEmpty(t.FilePath)
                         && File.Exists(t.FilePath))
                .ToList();

            if (fileTracks.Count == 0)
            {
                Logger.Log(MessageType.Warning, "CameraManager: No file tracks available to play.");
                return;
            }

            // ── Open one native file camera per eligible track ────────
            foreach (var track in fileTracks)
            {
                // The native logical name comes from the track's CameraId when one is set, and
                // otherwise from the file name without its extension. For example, "take1.mp4"
                // becomes "take1".
                string logicalName = track.CameraId
                    ?? Path.GetFileNameWithoutExtension(track.FilePath);
                IntPtr ptr = CamKitNeoImport.OpenVideoFile(track.FilePath, logicalName);
                if (ptr == IntPtr.Zero)
                {
                    Logger.Log(MessageType.Error, "CameraManager: Failed to open '" + track.FilePath + "'");
                    continue;
                }
                _playbackCamPtrs.Add(ptr);
                _activePbTracks.Add(track);
            }

            // If no file could be opened, nothing is started and IsPlaying stays false.
            if (_playbackCamPtrs.Count == 0) return;

            // ── Duration: longest among opened tracks ─────────────────
            double duration = 0;
            // The shared timeline is as long as the longest clip. Shorter clips simply run out
            // before it ends.
            for (int i = 0; i < _playbackCamPtrs.Count; i++)
            {
                double d = CamKitNeoImport.GetPlaybackCameraDuration(_playbackCamPtrs[i]);
                if (d > duration) duration = d;
            }
            PlaybackDurationSeconds = duration;

            // ── Base playback rate: FPS of the first playback camera ──
            double playbackFps = CamKitNeoImport.GetPlaybackCameraFPS(_playbackCamPtrs[0]);
            // The first opened file sets the loop rate for every track. A rate of zero or less
            // means the file reported none, so 60 fps is used instead.
            if (playbackFps <= 0) playbackFps = 60.0;
            _playbackFps = playbackFps;

            // ── Map native playback cameras to VideoCamera components ─
            var videoCameras = Project.Instance?.GetComponents<VideoCamera>().ToList()
                ?? new List<VideoCamera>();

            // Playback handles are paired with VideoCamera components by list position only. If
            // there are more opened files than cameras, the extra files still play but feed no
            // component. If there are more cameras than files, the extra cameras keep their own
            // handles.
            for (int i = 0; i < _playbackCamPtrs.Count && i < videoCameras.Count; i++)
            {
                var vc = videoCameras[i];

                // Preserve the original native pointer so it can be restored on stop.
                _savedCameraPtrs.Add(vc.cameraPtr);

                // Redirect the VideoCamera to the playback camera.
                vc.cameraPtr = _playbackCamPtrs[i];
                _mappedVideoCameras.Add(vc);

                // Route playback frames to the VideoCamera's frame callback.
                if (vc.frameCallback != null)
                {
                    CamKitNeoImport.AddPlaybackCameraCallback(_playbackCamPtrs[i], vc.frameCallback, IntPtr.Zero);
                    _registeredVCCallbacks.Add((_playbackCamPtrs[i], vc.frameCallback));

                    vc.SetState(true);
                }
            }

            // The position is reset before the loop starts, so the first timer tick begins from
            // zero.
            PlaybackPositionSeconds = 0;
            CamKitNeoImport.StartPlaybackLoop(_playbackCamPtrs.Count, _playbackCamPtrs.ToArray(), playbackFps, 0.0);

            // The timer polls the native position ten times a second. That only drives the
            // displayed position and the loop check, not frame delivery.
            _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _positionTimer.Tick += OnPositionTick;
            _positionTimer.Start();

            IsPlaying = true;
            IsPaused  = false;
            Logger.Log(MessageType.Info,
                $"CameraManager: Playback started — {_playbackCamPtrs.Count} track(s) @ {playbackFps:F1} fps");
        }

        private void Pause()
        {
            if (!_isPlaying || _isPaused) return;
            _positionTimer?.Stop();
            CamKitNeoImport.PausePlaybackLoop();
            // Steps go from the frame on screen, not the timer's last reading.
            SeekTo(CamKitNeoImport.GetPlaybackPosition());
            IsPaused = true;
        }

        private void Stop()
        {
            if (!_isPlaying && !_isPaused) return;

            _positionTimer?.Stop();
            _positionTimer = null;
            CamKitNeoImport.StopPlaybackLoop();
            ClosePlaybackCameras();

            PlaybackPositionSeconds = 0;
            IsPlaying = false;
            IsPaused  = false;
            Logger.Log(MessageType.Info, "CameraManager: Playback stopped");
        }

        private void OnPositionTick(object sender, EventArgs e)
        {
            // While the slider is being dragged, the timer leaves the position alone so the native
            // value does not fight the user's drag.
            if (IsScrubbing) return;

            double pos = CamKitNeoImport.GetPlaybackPosition();
            PlaybackPositionSeconds = pos;

            // Auto-loop: jump back to zero when the end is reached
            if (IsLooping && PlaybackDurationSeconds > 0 && pos >= PlaybackDurationSeconds)
                SeekTo(0);
        }

        /// <summary>
        /// The Tick handler is detached here as well as stopping the timer, so a discarded timer
        /// cannot keep calling back into this manager.
        /// </summary>
        private void StopPositionTimer()
        {
            if (_positionTimer == null) return;
            _positionTimer.Stop();
            _positionTimer.Tick -= OnPositionTick;
            _positionTimer = null;
        }

        /// <summary>
        /// Teardown order matters. Frame callbacks are removed first, then the original handles are
        /// restored, and only then are the file handles closed. This keeps any component from still
        /// pointing at, or being called from, a file handle that has already been closed.
        /// </summary>
        private void ClosePlaybackCameras()
        {
            // 1. Unregister native callbacks before removing container mappings
            foreach (var (cameraPtr, frameCallback) in _registeredVCCallbacks)
            {
                CamKitNeoImport.RemovePlaybackCameraCallback(cameraPtr, frameCallback, IntPtr.Zero);
            }
            _registeredVCCallbacks.Clear();

            // 2. Restore original native camera handles to the VideoCamera components
            for (int i = 0; i < _mappedVideoCameras.Count; i++)
            {
                _mappedVideoCameras[i].SetState(false);

                // If the saved list is shorter than the mapped list, the camera gets IntPtr.Zero
                // rather than another camera's handle.
                _mappedVideoCameras[i].cameraPtr = i < _savedCameraPtrs.Count 
                    ? _savedCameraPtrs[i] 
                    : IntPtr.Zero;
            }
            _mappedVideoCameras.Clear();
            _savedCameraPtrs.Clear();

            // 3. Close native playback video files
            foreach (IntPtr ptr in _playbackCamPtrs)
                CamKitNeoImport.CloseVideoFile(ptr);
            _playbackCamPtrs.Clear();

            _activePbTracks.Clear();
            _previewBitmaps.Clear();
        }

        private readonly List<IntPtr> _playbackCamPtrs = new();
        private readonly List<VideoTrack> _activePbTracks = new();
        private readonly List<VideoCamera> _mappedVideoCameras = new();
        private readonly List<IntPtr> _savedCameraPtrs = new();
        private readonly List<(IntPtr ptr, CamKitNeoImport.FrameArrivedCallback cb)> _registeredVCCallbacks = new();
        // Per-track WriteableBitmap for file-track preview frames, keyed by playback camera.
        private readonly Dictionary<IntPtr, System.Windows.Media.Imaging.WriteableBitmap> _previewBitmaps = new();

        /// <summary>Called from Deactivate() to cleanly stop playback on scene change.</summary>
        internal void StopPlaybackOnDeactivate()
        {
            // This runs only when playback is active, so deactivating an idle manager does not
            // touch the native loop.
            if (_isPlaying || _isPaused)
                Stop();
        }

        /// <summary>Seek all playback cameras to the given position in seconds.</summary>
        public void SeekTo(double seconds)
        {
            // The target is clamped to the range [0, duration]. With a 12.5 s duration, a seek to
            // 20 lands on 12.5 and a seek to -3 lands on 0.
            seconds = Math.Max(0, Math.Min(seconds, PlaybackDurationSeconds));
            // The shared loop position is set first, then each file camera is moved to the same
            // time, so all tracks stay in step.
            CamKitNeoImport.SetPlaybackPosition(seconds);
            PlaybackPositionSeconds = seconds;
            for (int i = 0; i < _playbackCamPtrs.Count; i++)
                CamKitNeoImport.SeekPlaybackCamera(_playbackCamPtrs[i], seconds);

            // Update file-track previews from the newly-positioned cameras.
            if (_playbackCamPtrs.Count > 0)
                Application.Current?.Dispatcher.BeginInvoke(
                    (Action)(() => UpdateFileTrackPreviews()));
        }

        private void UpdateFileTrackPreviews()
        {
            for (int i = 0; i < _activePbTracks.Count; i++)
            {
                var track = _activePbTracks[i];
                // _activePbTracks and _playbackCamPtrs are only appended together in Play and
                // cleared together in ClosePlaybackCameras, so index i names the same track in
                // both.
                IntPtr camPtr = _playbackCamPtrs[i];

                DecodedFrame dec = CamKitNeoImport.GetPlaybackCurrentFrame(camPtr, 0);
                if (dec.buffer == IntPtr.Zero || dec.width <= 0 || dec.height <= 0) continue;

                // Bgr24 uses 3 bytes per pixel with no row padding. For example, a 1920x1080 frame
                // has a stride of 5760 and takes 6,220,800 bytes.
                int stride = dec.width * 3;
                // The bitmap for a camera is reused while its size matches the decoded frame. A
                // new one is made only when the size changes, and it is then reassigned to the
                // track so bindings pick up the new instance.
                if (!(_previewBitmaps.TryGetValue(camPtr, out var wb)
                      && wb.PixelWidth == dec.width && wb.PixelHeight == dec.height))
                {
                    wb = new WriteableBitmap(dec.width, dec.height, 96, 96,
                                             PixelFormats.Bgr24, null);
                    _previewBitmaps[camPtr] = wb;
                    track.FilePreviewFrame = wb;
                }

                // The pixels are written between Lock and Unlock so the back buffer is updated as
                // one change.
                wb.Lock();
                wb.WritePixels(new Int32Rect(0, 0, dec.width, dec.height),
                               dec.buffer, dec.height * stride, stride);
                wb.Unlock();
            }
        }

        /// <summary>
        /// Opens the video file, reads its duration, and extracts the first frame
        /// as a frozen WPF BitmapSource set on <see cref="VideoTrack.FilePreviewFrame"/>.
        /// The native file camera is closed immediately after the thumbnail is captured.
        /// </summary>
        internal async Task LoadFileThumbnailAsync(VideoTrack track)
        {
            // The path and name are copied here, before the background work starts, so later edits
            // to the track do not change which file is read.
            if (string.IsNullOrEmpty(track.FilePath) || !File.Exists(track.FilePath)) return;
            string filePath    = track.FilePath;
            string logicalName = track.CameraId ?? Path.GetFileNameWithoutExtension(filePath);

            await Task.Run(() =>
            {
                IntPtr ptr = CamKitNeoImport.OpenVideoFile(filePath, logicalName);
                if (ptr == IntPtr.Zero) return;
                try
                {
                    double duration = CamKitNeoImport.GetPlaybackCameraDuration(ptr);

                    CamKitNeoImport.SeekPlaybackCamera(ptr, 0);

                    // Extract first frame from native buffer
                    DecodedFrame frame = CamKitNeoImport.GetPlaybackCurrentFrame(ptr, 0);
                    if (frame.buffer == IntPtr.Zero || frame.width <= 0 || frame.height <= 0) return;

                    int stride = frame.width * 3;   // Bgr24  3 bytes per pixel
                    byte[] data = new byte[frame.height * stride];
                    // The pixels are copied into a managed array because the finally block closes
                    // the file, and the native frame buffer belongs to it.
                    Marshal.Copy(frame.buffer, data, 0, data.Length);

                    var app = Application.Current;
                    // With no running application, the thumbnail is dropped, but the file is still
                    // closed by the finally block.
                    if (app == null)
                        return;

                    // Invoke waits for the UI thread to finish. The bitmap is therefore built from
                    // the data before the file is closed. Freezing it lets the bitmap be used
                    // outside the thread that made it.
                    app.Dispatcher.Invoke(() =>
                    {
                        var bmp = BitmapSource.Create(frame.width, frame.height, 96, 96,
                            PixelFormats.Bgr24, null, data, stride);
                        bmp.Freeze();
                        track.FilePreviewFrame = bmp;
                        track.FileDurationSeconds = duration;
                    });
                }
                finally
                {
                    CamKitNeoImport.CloseVideoFile(ptr);
                }
            });
        }

        // ── Recording state ───────────────────────────────────────────

        /// <summary>Recorded files of this session, by slate and take.</summary>
        [JsonProperty]
        private Dictionary<string, Dictionary<string, List<RecordedFile>>> _recordedFiles = new();
        private string _activeSlate = "Standalone";
        private string _activeTake = "";

        /// <summary>True while one or more tracks are actively capturing to disk.</summary>
        public bool IsRecording
        {
            get => _isRecording;
            private set
            {
                if (_isRecording == value) return;
                _isRecording = value;
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(CanRecord));
                OnPropertyChanged(nameof(CanStopRecord));
            }
        }

        /// <summary>
        /// A recording can start when there is at least one live, unmuted webcam
        /// track and we are not already recording.
        /// </summary>
        public bool CanRecord
            => !_isRecording && Tracks.Any(t =>
                t.SourceType == VideoSourceType.Webcam
                && !t.IsMuted
                && (t.LiveCamera?.cameraPtr ?? IntPtr.Zero) != IntPtr.Zero);

        public bool CanStopRecord => _isRecording;

        /// <summary>
        /// Starts recording all eligible webcam tracks.
        /// </summary>
        public ICommand RecordCommand { get; private set; }
        public ICommand StopRecordCommand { get; private set; }
        internal void InitRecordingCommands()
        {
            RecordCommand = new RelayCommand<object>(_ => StartRecording(), _ => CanRecord);
            StopRecordCommand = new RelayCommand<object>(_ => StopRecording(), _ => CanStopRecord);
        }
        // ── Recording public API ──────────────────────────────────────

        /// <summary>
        /// Starts recording all eligible webcam tracks to timestamped MP4 files
        /// in <see cref="RecordingOutputPath"/>, as a standalone take named by the current time.
        /// </summary>
        public void StartRecording()
        {
            _activeSlate = "Standalone";
            // The take name is the local time as HHmmss. For example, 14:05:09 gives "140509".
            _activeTake = DateTime.Now.ToString("HHmmss");
            StartVideoRecording(_activeSlate, _activeTake);
        }

        /// <summary>Stops all active recordings. Safe to call when not recording.</summary>
        public void StopRecording()
        {
            if (!_isRecording) return;
            StopVideoRecording(_activeSlate, _activeTake);
        }

        // ── Internal video recording logic ────────────────────────────

        /// <summary>
        /// Prepares a native MP4 encoder for every recordable webcam track,
        /// commits them together and marks the tracks as recording.
        /// Files land in <see cref="RecordingOutputPath"/>, prefixed with slate and take.
        /// </summary>
        private void StartVideoRecording(string slate, string takeName)
        {
            // Ensure the root capture directory exists before the native encoder tries to create the file.
            try { Directory.CreateDirectory(RecordingOutputPath); }
            catch (Exception ex)
            {
                Logger.Log(MessageType.Error, $"CameraManager: Cannot create recording directory: {ex.Message}");
                return;
            }

            var prepared = new List<(VideoTrack track, string path)>();

            foreach (var track in Tracks)
            {
                if (track.SourceType != VideoSourceType.Webcam || track.IsMuted)
                    continue;
                if ((track.LiveCamera?.cameraPtr ?? IntPtr.Zero) == IntPtr.Zero)
                    continue;

                string filePath = BuildRecordingPath(slate, takeName, track);
                // The path is built per track, so each webcam writes its own file.
                if (CamKitNeoImport.PrepareRecordingToFile(track.CameraId, filePath))
                    prepared.Add((track, filePath));
                else
                    Logger.Log(MessageType.Error, $"CameraManager: Failed to prepare recording for '{track.CameraId}'");
            }

            // If no track could be prepared, nothing is committed and IsRecording stays false.
            if (prepared.Count == 0) return;

            // Encoders are all prepared first and then committed in one call, so every camera
            // starts writing together.
            CamKitNeoImport.CommitAllRecordings();

            foreach (var (track, filePath) in prepared)
            {
                // ActiveRecordingPath marks which tracks StopVideoRecording must stop and
                // catalogue.
                track.ActiveRecordingPath = filePath;
                Logger.Log(MessageType.Info, $"CameraManager: Recording started '{filePath}'");
            }

            IsRecording = true;
        }

        /// <summary>
        /// Stops all active recordings and registers the output
        /// files in the <see cref="_recordedFiles"/> session catalog.
        /// </summary>
        private void StopVideoRecording(string slate, string takeName)
        {
            if (!_isRecording) return;

            // Ensure session catalog entries exist
            if (!_recordedFiles.ContainsKey(slate))
                _recordedFiles[slate] = new Dictionary<string, List<RecordedFile>>();
            if (!_recordedFiles[slate].ContainsKey(takeName))
                _recordedFiles[slate][takeName] = new List<RecordedFile>();
            var stoppedFiles = new List<RecordedFile>();
            foreach (var track in Tracks)
            {
                // Only tracks that were started in this recording are stopped. Other webcam tracks
                // are left alone.
                if (track.ActiveRecordingPath == null) continue;
                CamKitNeoImport.StopRecordingToFile(track.CameraId);
                var rf = new RecordedFile(track.CameraId, track.ActiveRecordingPath);
                _recordedFiles[slate][takeName].Add(rf);
                stoppedFiles.Add(rf);
                Logger.Log(MessageType.Info, $"CameraManager: Recording stopped '{track.ActiveRecordingPath}'");
                track.ActiveRecordingPath = null;
            }

            // IsRecording is cleared before file tracks are added, so the new tracks appear with
            // recording already off.
            IsRecording = false;

            // Add a file track for each recorded file
            foreach (var rf in stoppedFiles)
                EnsureFileTrack(rf);
        }

        /// <summary>
        /// Records a file that has stopped writing.
        /// Creates a disk-backed track paired to its source
        /// camera by CameraId.  No-op if a file track for that path already exists, so
        /// calling StopRecording twice or reloading a project never produces duplicates.
        /// </summary>
        private void EnsureFileTrack(RecordedFile rf)
        {
            // Guard: already tracked (e.g. project reload)
            if (Tracks.FirstOrDefault(t =>
                    t.SourceType == VideoSourceType.File && t.FilePath == rf.FilePath) != null)
                return;

            // Locate the source webcam track to inherit its name.
            var source = Tracks.FirstOrDefault(t =>
                t.SourceType == VideoSourceType.Webcam && t.CameraId == rf.CameraId);

            var newTrack = new VideoTrack
            {
                Name = (source?.Name ?? rf.CameraId) + " (recorded)",
                SourceType = VideoSourceType.File,
                FilePath     = rf.FilePath,
                CameraId     = rf.CameraId,
            };
            Tracks.Add(newTrack);

            // Extract first frame + duration on a background thread
            _ = LoadFileThumbnailAsync(newTrack);
        }


        private string BuildRecordingPath(string slate, string takeName, VideoTrack track)
        {
            string safeName = SanitizeFileName(track.CameraId ?? "cam");

            string safeSlate = SanitizeFileName(slate + "_" + takeName);
            // The name follows the pattern slate_take_camera_yyyyMMdd_HHmmss.mp4, with every part
            // taken from local time and sanitized.
            string filename = $"{safeSlate}_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.mp4";
            return Path.Combine(RecordingOutputPath, filename);
        }

        // ── Recorded files ────────────────────────────────────────────

        internal record RecordedFile(string CameraId, string FilePath);
    }
}
