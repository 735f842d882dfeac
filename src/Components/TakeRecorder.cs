/*
 * Runs take recording and playback as one state machine (Ready, Recording, Playback, Paused,
 * Seeking) that every Recorder component in the project follows. Recording restarts a stopwatch
 * whose elapsed milliseconds key the recorders' frames. Stopping adds a Take with the measured
 * duration and advances the take number. Playback keeps a second clock, an offset plus a
 * stopwatch, behind a lock so it can be read off the UI thread. A 16 ms dispatcher timer updates
 * the recorders from that clock and pauses at the take's end. Property notifications are raised on
 * the UI thread, and deleting a take is undoable.
 */
using Newtonsoft.Json;
using CalvaVo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace CalvaVo.Components
{
    /// <summary>
    /// The one clock and controller of take recording and playback. The recorded data itself is
    /// kept by each actor's Recorder under CurrentSlate and CurrentTake.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class TakeRecorder : Component
    {
        /// <summary>
        /// Paused follows LoadTake and the end of playback, Seeking follows a slider seek, and
        /// Ready follows UnloadTake and StopRecording.
        /// </summary>
        public enum State { Ready, Recording, Playback, Paused, Seeking }

        /// <summary>
        /// Take is a struct, so IndexOf, Remove and LoadedTake.Equals compare it by field values.
        /// </summary>
        public struct Take
        {
            public string Slate;
            public string Name;
            public DateTime Time;
            /// <summary>
            /// In milliseconds, taken from the record stopwatch when recording stops.
            /// </summary>
            public double Duration;

            public override string ToString()
            {
                // A take of 83,450 ms shows as "Slate_01 - Take_03 (01:23.45)".
                return $"{Slate} - {Name} ({TimeSpan.FromMilliseconds(Duration):mm\\:ss\\.ff})";
            }
        }

        [JsonProperty("Takes")]
        public ObservableCollection<Take> Takes { get; private set; } = [];

        private State _currentState = State.Ready;
        private Take? _loadedTake;
        private string _currentSlate = "Slate_01";
        private int _takeNumber = 1;
        private bool _playAudio = true;
        private bool _dragging;
        private bool _resumeAfterDrag;
        /// <summary>
        /// Holds the slate, name and start time until StopRecording fills in Duration.
        /// </summary>
        private Take _recordingTake;

        private readonly Stopwatch _recordWatch = new();

        // The playback clock is the offset plus the stopwatch, which only runs during Playback,
        // so the audio thread reads a time that advances continuously between timer ticks.
        private readonly object _clockLock = new();
        private readonly Stopwatch _playbackWatch = new();
        private TimeSpan _playbackOffset = TimeSpan.Zero;
        /// <summary>
        /// Caps CurrentPlaybackTime and is changed only under the lock.
        /// </summary>
        private TimeSpan _playbackLength = TimeSpan.Zero;
        private DispatcherTimer _playbackTimer;

        public TakeRecorder(SceneEntity owner) : base(owner) { }

        /// <summary>
        /// Used by Json.NET when deserializing; the base gets a new SceneEntity built with null.
        /// </summary>
        [JsonConstructor]
        private TakeRecorder() : base(new SceneEntity(null)) { }

        public State CurrentState
        {
            get => _currentState;
            private set
            {
                if (_currentState != value)
                {
                    _currentState = value;
                    RaiseOnUiThread(nameof(CurrentState));
                }
            }
        }

        public Take? LoadedTake
        {
            get => _loadedTake;
            private set
            {
                _loadedTake = value;
                lock (_clockLock)
                {
                    // Unloading (null) sets the length to 0, so CurrentPlaybackTime then reads
                    // zero.
                    _playbackLength = TimeSpan.FromMilliseconds(value?.Duration ?? 0);
                }
                RaiseOnUiThread(nameof(LoadedTake));
                RaiseOnUiThread(nameof(PlaybackLength));
            }
        }

        public TimeSpan CurrentPlaybackTime
        {
            get
            {
                lock (_clockLock)
                {
                    // With an offset of 4,000 ms, 1,200 ms elapsed and a 5,000 ms take, this
                    // returns 5,000 ms, so the clock never runs past the end even when a tick is
                    // late.
                    var time = _playbackOffset + _playbackWatch.Elapsed;
                    return time < _playbackLength ? time : _playbackLength;
                }
            }
        }

        /// <summary>
        /// The playback time in milliseconds for the time slider. A value set by the slider seeks
        /// only while Dragging is true.
        /// </summary>
        public double PlaybackTime
        {
            get => CurrentPlaybackTime.TotalMilliseconds;
            set
            {
                // A value written while not dragging, or with no take loaded, is ignored.
                if (Dragging && LoadedTake != null)
                    Seek(TimeSpan.FromMilliseconds(value));
            }
        }

        /// <summary>
        /// In milliseconds; 0 with no take loaded.
        /// </summary>
        public double PlaybackLength => LoadedTake?.Duration ?? 0;

        [JsonProperty]
        public string CurrentSlate
        {
            get => _currentSlate;
            set
            {
                // The slate is the key the recorders store frames under, so it stays fixed while a
                // take is being recorded.
                if (_currentSlate != value && CurrentState != State.Recording)
                {
                    _currentSlate = value;
                    OnPropertyChanged(nameof(CurrentSlate));
                }
            }
        }

        // Take numbers only grow, so a new take never reuses the name of a deleted take that an
        // undo could bring back.
        [JsonProperty("TakeNumber")]
        private int TakeNumber
        {
            get => _takeNumber;
            set
            {
                _takeNumber = value;
                // Raises CurrentTake, because the take name is derived from this number.
                OnPropertyChanged(nameof(CurrentTake));
            }
        }

        /// <summary>
        /// D2 pads to at least two digits: 3 gives "Take_03" and 123 gives "Take_123".
        /// </summary>
        public string CurrentTake => $"Take_{_takeNumber:D2}";

        public bool PlayAudio
        {
            get => _playAudio;
            set
            {
                if (_playAudio != value)
                {
                    _playAudio = value;
                    OnPropertyChanged(nameof(PlayAudio));
                    // Applied at once, so toggling during playback mutes or unmutes the take
                    // tracks straight away.
                    ApplyPlayAudio();
                }
            }
        }

        public bool Dragging
        {
            get => _dragging;
            set
            {
                // Starting a drag pauses running playback and remembers that it was running.
                // Ending the drag resumes playback only in that case, from wherever the drag left
                // the clock.
                if (_dragging == value)
                    return;

                _dragging = value;
                if (_dragging)
                {
                    _resumeAfterDrag = CurrentState == State.Playback;
                    if (_resumeAfterDrag)
                        PausePlayback();
                }
                else if (_resumeAfterDrag)
                {
                    _resumeAfterDrag = false;
                    StartPlayback();
                }
            }
        }

        /// <summary>
        /// Milliseconds since the last StartRecording; the recorders key their frames with it.
        /// </summary>
        public double GetRecorderTimeCode()
        {
            // Returns 0 before any recording. It keeps running while recording, and after
            // StopRecording it holds the last take's length.
            return _recordWatch.Elapsed.TotalMilliseconds;
        }

        public bool StartRecording()
        {
            // With no Recorder in the project, nothing starts and the state is left as it was.
            if (!Project.Instance.GetComponents<Recorder>().Any())
                return false;

            _recordingTake = new Take { Slate = CurrentSlate, Name = CurrentTake, Time = DateTime.Now };
            _recordWatch.Restart();
            CurrentState = State.Recording;
            return true;
        }

        public void StopRecording()
        {
            if (CurrentState != State.Recording)
                return;

            _recordWatch.Stop();
            var take = _recordingTake;
            // The watch is already stopped, so Duration matches the last time code the recorders
            // could have used.
            take.Duration = _recordWatch.Elapsed.TotalMilliseconds;
            CurrentState = State.Ready;

            Takes.Add(take);
            // The take is added to the list first, and then each recorder filters its data for it.
            foreach (var recorder in Project.Instance.GetComponents<Recorder>())
                recorder.ApplyFilterToTake(take.Slate, take.Name);

            // Set through the property so CurrentTake is notified; the number only grows once a
            // take is stored.
            TakeNumber = _takeNumber + 1;
        }

        public void LoadTake(Take take)
        {
            // The clock is stopped and set to zero before the new take sets the length. Then every
            // Recorder seeks, so the take opens Paused at its start.
            StopClock();
            SetClock(TimeSpan.Zero);
            LoadedTake = take;
            foreach (var recorder in Project.Instance.GetComponents<Recorder>())
                recorder.Seek();
            RaiseOnUiThread(nameof(PlaybackTime));
            CurrentState = State.Paused;
        }

        public void UnloadTake()
        {
            StopClock();
            SetClock(TimeSpan.Zero);
            // Set directly rather than through Dragging, so ending a drag cannot restart playback
            // of the take being unloaded.
            _dragging = false;
            _resumeAfterDrag = false;
            LoadedTake = null;
            RaiseOnUiThread(nameof(PlaybackTime));
            CurrentState = State.Ready;
        }

        public void StartPlayback()
        {
            if (LoadedTake == null || CurrentState == State.Playback)
                return;

            // Playing from the end starts the take over.
            if (CurrentPlaybackTime >= _playbackLength)
            {
                SetClock(TimeSpan.Zero);
                foreach (var recorder in Project.Instance.GetComponents<Recorder>())
                    recorder.Seek();
            }

            lock (_clockLock)
            {
                // The offset keeps the paused position: paused at 2,500 ms, the clock reads 2,500
                // ms plus the new elapsed time.
                _playbackWatch.Restart();
            }

            // Created once and reused; at Render priority a 16 ms interval gives about 60 updates
            // a second.
            if (_playbackTimer == null)
            {
                _playbackTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
                _playbackTimer.Tick += OnPlaybackTick;
            }
            _playbackTimer.Start();

            CurrentState = State.Playback;
            // Called on each start, so the take tracks follow PlayAudio every time.
            ApplyPlayAudio();
        }

        public void PausePlayback()
        {
            if (CurrentState != State.Playback)
                return;

            // StopClock folds the elapsed time into the offset, so the next StartPlayback resumes
            // from here.
            StopClock();
            RaiseOnUiThread(nameof(PlaybackTime));
            CurrentState = State.Paused;
        }

        public void DeleteTake(Take take)
        {
            // Matched by value; a take not in the list is ignored.
            var index = Takes.IndexOf(take);
            if (index < 0)
                return;

            // Shared by both local functions. Remove refills it every time it runs, including on
            // redo, and Restore returns each recorder's own data.
            var snapshots = new Dictionary<Recorder, Recorder.TakeDataSnapshot>();

            void Remove()
            {
                // The loaded take is unloaded first, so the clock and the recorders are not left
                // on a deleted take.
                if (LoadedTake.HasValue && LoadedTake.Value.Equals(take))
                    UnloadTake();

                snapshots.Clear();
                foreach (var recorder in Project.Instance.GetComponents<Recorder>())
                {
                    var snapshot = recorder.RemoveTakeData(take);
                    // Recorders that return null are left out, so Restore skips them.
                    if (snapshot != null)
                        snapshots[recorder] = snapshot;
                }
                Takes.Remove(take);
            }

            void Restore()
            {
                foreach (var (recorder, snapshot) in snapshots)
                    recorder.RestoreTakeData(take, snapshot);
                // Math.Min covers a list that has shrunk since: index 5 with 3 takes inserts at
                // the end.
                Takes.Insert(Math.Min(index, Takes.Count), take);
            }

            Remove();
            // Removal happens now, and the history gets Restore and Remove under a name built from
            // the take.
            Project.UndoRedo.Add(new UndoRedoAction(Restore, Remove, $"Delete take {take.Slate} {take.Name}"));
        }

        /// <summary>
        /// The file names, without extension, that Export writes for the take: one per Recorder.
        /// </summary>
        public IEnumerable<string> GetExportFileNames(Take take)
        {
            // Gives one name per Recorder. The time format puts the day before the month, and
            // spaces become underscores, so an actor "Lead Actor" gives "_Lead_Actor_". An owner
            // with no Actor leaves an empty part between two underscores.
            return Project.Instance.GetComponents<Recorder>()
                .Select(recorder => $"{take.Slate}_{take.Name}_{recorder.Owner.GetComponent<Actor>()?.Name}_{take.Time.ToString("yyyy_dd_MM_HH_mm_ss")}".Replace(" ", "_"))
                .ToList();
        }

        public void Export(Take take, string folder, Recorder.ExportType type, object settings)
        {
            // Each Recorder writes its own files into the same folder, with the same type and
            // settings.
            foreach (var recorder in Project.Instance.GetComponents<Recorder>())
                recorder.Export(folder, take, type, settings);
        }

        public override void Deactivate()
        {
            // Only the timer stops; the clock values and the loaded take are kept.
            _playbackTimer?.Stop();
            base.Deactivate();
        }

        private void Seek(TimeSpan time)
        {
            StopClock();
            // Clamped to the length: 7,000 ms on a 5,000 ms take goes to 5,000 ms.
            SetClock(time < _playbackLength ? time : _playbackLength);
            CurrentState = State.Seeking;

            foreach (var recorder in Project.Instance.GetComponents<Recorder>())
            {
                // Seek followed by Update lets each recorder show the frame at the new time
                // without playback running.
                recorder.Seek();
                recorder.Update();
            }
            RaiseOnUiThread(nameof(PlaybackTime));
        }

        private void OnPlaybackTick(object sender, EventArgs e)
        {
            if (CurrentState != State.Playback)
                return;

            foreach (var recorder in Project.Instance.GetComponents<Recorder>())
                recorder.Update();
            RaiseOnUiThread(nameof(PlaybackTime));

            // The clock freezes at the length, so the next StartPlayback sees the end and starts
            // over from zero.
            if (CurrentPlaybackTime >= _playbackLength)
                PausePlayback();
        }

        /// <summary>
        /// Stops the timer and freezes the clock at the current time.
        /// </summary>
        private void StopClock()
        {
            _playbackTimer?.Stop();
            lock (_clockLock)
            {
                // CurrentPlaybackTime takes the same lock again, which works because Monitor locks
                // are re-entrant on one thread.
                _playbackOffset = CurrentPlaybackTime;
                _playbackWatch.Reset();
            }
        }

        private void SetClock(TimeSpan time)
        {
            lock (_clockLock)
            {
                // The timer is left alone; callers stop it first when the clock must stay frozen.
                _playbackOffset = time;
                _playbackWatch.Reset();
            }
        }

        /// <summary>
        /// The take's audio plays through the SoundMixer's take tracks, which are muted while
        /// PlayAudio is off.
        /// </summary>
        private void ApplyPlayAudio()
        {
            var soundMixer = Project.Instance.GetComponent<SoundMixer>();
            if (soundMixer == null)
                return;

            // Only TakePlayback tracks change; file and microphone tracks keep their own mute
            // state.
            foreach (var track in soundMixer.Tracks.Where(t => t.SourceType == AudioSourceType.TakePlayback))
                track.IsMuted = !PlayAudio;
        }

        private void RaiseOnUiThread(string name)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Raised directly when there is no application dispatcher or the caller is already on
            // the UI thread. Otherwise Invoke blocks until the handlers have run.
            if (dispatcher == null || dispatcher.CheckAccess())
                OnPropertyChanged(name);
            else
                dispatcher.Invoke(() => OnPropertyChanged(name));
        }
    }
}
