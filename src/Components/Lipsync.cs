/*
 * Combines two sources of per-frame weights into one 21-slot array guarded by a lock. Visemes from
 * a lipsync processor, fed by the selected sound-mixer track, fill slots 0–12, and the left and
 * right controller trackpads fill slots 13–16 and 17–20. Activate starts an Rx interval that
 * copies the array every 16 ms and pushes it with the take recorder's timecode to the owner's
 * IDataSink components, plus a 33 ms dispatcher timer that mirrors it into MorphWeightsUi. It also
 * starts a background loop that forwards raw audio chunks from the track to the same sinks.
 * Deactivate undoes these steps.
 */
using Newtonsoft.Json;
using CalvaVo.DllImports;
using CalvaVo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.WebSockets;
using Vector = System.Windows.Vector;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Windows.Markup;
using System.Windows.Media.TextFormatting;

namespace CalvaVo.Components
{
    internal class Lipsync : Component
    {        
        /// <summary>
        /// Holds the interval subscription and its EventLoopScheduler together, so one Dispose
        /// stops both the timer and the scheduler's thread.
        /// </summary>
        private CompositeDisposable morphSubscription;
        private CancellationTokenSource _sinkAudioCts;
        private Task _sinkAudioTask;
        /// <summary>
        /// The track whose events are attached right now; detaching goes through this field rather
        /// than SelectedTrack, so it works even after the selection or the track list has changed.
        /// </summary>
        private AudioTrack _subscribedTrack;

        private bool _capturing;
        private bool _muted;

        [JsonProperty]
        public Controller LeftController { get; private set; } = new Controller();
        [JsonProperty]
        public Controller RightController { get; private set; } = new Controller();

        private Actor actor;        
        private DispatcherTimer _uiTimer = new DispatcherTimer();
        /// <summary>
        /// Starts as 21 zeros and is only ever updated by index, so bindings see item replacements
        /// and never a change in count.
        /// </summary>
        public ObservableCollection<float> MorphWeightsUi { get; } = [.. new float[21]];

        /// <summary>
        /// Guards every read and write of _morphWeights, which is touched by track audio events,
        /// controller handlers, the Rx interval and the UI timer.
        /// </summary>
        private readonly Lock _weightsLock = new();
        private readonly float[] _morphWeights = new float[21];
        /// <summary>
        /// Each chunk carries the recorder timecode taken when it was enqueued, not when it is
        /// delivered.
        /// </summary>
        private readonly ConcurrentQueue<(RawAudioChunk Chunk, double? TimeMs)> _audioQueue = [];
        /// <summary>
        /// Released once per enqueued chunk; the loop drains the whole queue on each wake, so
        /// leftover counts only cause empty passes.
        /// </summary>
        private readonly SemaphoreSlim _sinkAudioSignal = new(0);

        public ObservableCollection<AudioTrack> AvailableTracks { get; } = [AudioTrack.None];

        /// <summary>
        /// -1 selects None; any other value is an index into the sound mixer's Tracks.
        /// </summary>
        private int _selectedTrackId = -1;

        [JsonProperty]
        public int SelectedTrackId
        {
            get => _selectedTrackId;
            set
            {
                if (_selectedTrackId != value)
                {
                    _selectedTrackId = value;
                    OnPropertyChanged(nameof(SelectedTrackId));
                    OnPropertyChanged(nameof(SelectedTrack));
                    // While active, any change drops the old track's handlers and zeroes all weights
                    // before the new track is attached; otherwise Activate attaches it, so no audio
                    // is queued with no sink loop to drain it.
                    if (IsEnabled)
                        ResubscribeAudioTrack();
                }
            }
        }

        /// <summary>
        /// List position is id + 1 because None occupies position 0; for example id 2 reads
        /// AvailableTracks[3], and an id past the end yields None instead of throwing.
        /// </summary>
        public AudioTrack SelectedTrack
        {
            get
            {
                if (SelectedTrackId < 0) 
                    return AudioTrack.None; // "None" is always at index 0

                int lookupIndex = SelectedTrackId + 1;
                if (lookupIndex >= AvailableTracks.Count) 
                    return AudioTrack.None;

                return AvailableTracks[lookupIndex] ?? AudioTrack.None;
            }
            set
            {
                if (value == null || value == AudioTrack.None)
                {
                    SelectedTrackId = -1; // Code for "None"
                }
                else
                {
                    // IndexOf gives 0 for None and -1 for a track not in the list, and both map to
                    // -1; a track at position 3 maps to id 2.
                    int index = AvailableTracks.IndexOf(value);
                    SelectedTrackId = index > 0 ? index - 1 : -1;
                }
                // Raised again because the id setter stays silent when the id does not change, for
                // example when an unknown track is set while None is already selected.
                OnPropertyChanged(nameof(SelectedTrack));
            }
        }

        [JsonProperty]
        public string MicDisplayName { get; set; }

        public bool capturing
        {
            get => _capturing;
            set
            {
                if (_capturing != value)
                {
                    _capturing = value;
                    OnPropertyChanged(nameof(capturing));
                }
            }
        }
        /// <summary>
        /// False while the project is tracking; otherwise true only when a TakeRecorder exists and
        /// is Ready, since a missing recorder compares null with Ready.
        /// </summary>
        public bool activateToggleEnabled => Project.Instance.Tracking ? false : (Project.Instance.GetComponent<TakeRecorder>()?.CurrentState == TakeRecorder.State.Ready);

        public bool Muted
        {
            get => _muted;
            set
            {
                if (_muted != value)
                {
                    _muted = value;
                    OnPropertyChanged(nameof(Muted));
                }
            }
        }
      
        /// <summary>
        /// Swapped with Interlocked.Exchange by Activate's background task and by Deactivate, and
        /// read by the audio handler, which skips processing while it is null.
        /// </summary>
        private CalvaVo.DllImports.LipsyncPlugin.Processor lipsync;
        public Lipsync() : base(owner: null)
        {

        }

        // Loading uses the parameterless constructor, as for the other components: this one adds
        // and activates the component, which a project being read must not do.
        public Lipsync(SceneEntity owner) : base(owner)
        {
            actor = owner?.GetComponent<Actor>();
            owner?.AddComponent(this);
        }

        private void ActivateController()
        {
            // Deactivation runs in reverse order, removing each handler before its controller is
            // deactivated.
            LeftController.Activate();
            LeftController.PropertyChanged += OnLeftControllerChanged;
            RightController.Activate();
            RightController.PropertyChanged += OnRightControllerChanged;
        }

        private void DeactivateController()
        {
            LeftController.PropertyChanged -= OnLeftControllerChanged;
            LeftController.Deactivate();
            RightController.PropertyChanged -= OnRightControllerChanged;
            RightController.Deactivate();
        }

        // Handler for the "left" controller trackpad updates
        private void OnLeftControllerChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only trackpad changes matter; other property notifications from the controller are
            // ignored.
            if (e.PropertyName != nameof(Controller.TrackpadValue))
                return;

            Vector trackpad = LeftController.TrackpadValue;
            // Splits the vector into four non-negative magnitudes, e.g. (0.5, -0.8) becomes up 0,
            // down 0.8, right 0.5, left 0, written to slots 13–16.
            float[] dataValues = [
                (float)Math.Max(0, trackpad.Y),   // Up
                (float)Math.Max(0, -trackpad.Y),  // Down
                (float)Math.Max(0, trackpad.X),   // Right
                (float)Math.Max(0, -trackpad.X)   // Left
            ];

            setLeftPadValues(dataValues);
        }

        // Handler for the "right" controller trackpad updates
        private void OnRightControllerChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Controller.TrackpadValue))
                return;

            Vector trackpad = RightController.TrackpadValue;
            // Same split as the left pad, written to slots 17–20.
            float[] dataValues = [
                (float)Math.Max(0, trackpad.Y),   // Up
                (float)Math.Max(0, -trackpad.Y),  // Down
                (float)Math.Max(0, trackpad.X),   // Right
                (float)Math.Max(0, -trackpad.X)   // Left
            ];

            setRightPadValues(dataValues);
        }

        // Retrieve the current left trackpad values from the weights array
        private Point getLeftPadValues()
        {
            // Reverses the split: X = right − left and Y = up − down, so slots 0, 0.8, 0.5, 0 give
            // (0.5, -0.8).
            float up = _morphWeights[13];
            float down = _morphWeights[14];
            float right = _morphWeights[15];
            float left = _morphWeights[16];

            // Reconstruct X and Y for the WPF Point struct
            return new Point(right - left, up - down);
        }

        // Retrieve the current right trackpad values from the weights array
        private Point getRightPadValues()
        {
            // Same reconstruction for the right pad's slots 17–20.
            float up = _morphWeights[17];
            float down = _morphWeights[18];
            float right = _morphWeights[19];
            float left = _morphWeights[20];

            // Reconstruct X and Y for the WPF Point struct
            return new Point(right - left, up - down);
        }

        /// <summary>
        /// Writes from slot 13 onward; four values fill 13–16, and Array.Copy throws if more values
        /// are given than fit before slot 21.
        /// </summary>
        public void setLeftPadValues(float[] values)
        {
            using (_weightsLock.EnterScope())
            {
                Array.Copy(values, 0, _morphWeights, 13, values.Length);
            }
        }

        /// <summary>
        /// Writes from slot 17 onward, so at most four values fit.
        /// </summary>
        public void setRightPadValues(float[] values)
        {
            using (_weightsLock.EnterScope())
            {
                Array.Copy(values, 0, _morphWeights, 17, values.Length);
            }
        }




        /// <summary>
        /// Indices past the collection's end are skipped; each assignment raises its own Replace
        /// notification.
        /// </summary>
        private void UpdateWeightsUI(int startIndex, float[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                int index = startIndex + i;
                if (index < MorphWeightsUi.Count)
                    MorphWeightsUi[index] = values[i];
            }
        }

        /// <summary>
        /// Registered with the Mediator; the argument is ignored and only activateToggleEnabled is
        /// re-raised so bindings re-evaluate it.
        /// </summary>
        private void ToggleTracking(object mode)
        {
            OnPropertyChanged(nameof(activateToggleEnabled));
        }

        private void OnAudioDataArrived(float[] samples)
        {
            // While no processor exists (not yet created, or already disposed), nothing is
            // processed and the weights keep their values.
            float[] visemes = lipsync?.Process(samples.ToShort(), samples.Length);
            if (visemes != null)
            {
                setLipsyncValues(visemes);
            }
        }

        private void OnRawAudioDataArrived(RawAudioChunk chunk)
        {
            // Raw chunks are not processed here; they are queued so the sinks are called from the
            // sink loop rather than on the thread that raised the event.
            EnqueueAudio(chunk);
        }

        public override void Activate()
        {
            // Makes a second Activate a no-op while already enabled.
            if (IsEnabled)
                return;

            IsEnabled = true;
            // The processor is created off the UI thread, so Activate returns before it exists. One
            // that it replaces, or that arrives after Deactivate, is disposed.
            Task.Run(() =>
            {
                LipsyncPlugin plugin = Project.Instance.GetPlugin<LipsyncPlugin>();
                if (plugin != null)
                {
                    Interlocked.Exchange(ref lipsync, plugin.CreateLipsyncProcessor())?.Dispose();
                    if (!IsEnabled)
                        Interlocked.Exchange(ref lipsync, null)?.Dispose();
                }
            });
            ActivateController();
            morphSubscription = StartMorphSubscription();
            // A new timer each activation, at Render priority, ticking about 30 times per second.
            _uiTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
            _uiTimer.Tick += UiUpdate;
            _uiTimer.Start();
            // The sink loop is started before the track is attached, so queued chunks always have
            // a consumer.
            StartAudioSinkLoop();

            Mediator.Instance.Register("ToggleTracking", ToggleTracking);
            SubscribeToSoundMixer();
            // The list is refreshed before attaching, so SelectedTrackId is checked against the
            // current mixer tracks.
            RefreshAvailableTracks();
            ResubscribeAudioTrack();
        }

        void UiUpdate(object sender, System.EventArgs e)
        {
            float[] uiValues;
            // Copies under the lock and updates the collection outside it, so change notifications
            // never run while the lock is held.
            using (_weightsLock.EnterScope())
            {
                uiValues = new float[_morphWeights.Length];
                Array.Copy(_morphWeights, uiValues, _morphWeights.Length);
            }

            UpdateWeightsUI(0, uiValues);
        }

        public override void Deactivate()
        {            
            Mediator.Instance.Unregister("ToggleTracking", ToggleTracking);
            UnsubscribeFromSoundMixer();
            // Detaching the track also zeroes all weights; IsEnabled is cleared next so Activate's
            // background task disposes any processor that arrives late.
            UnsubscribeAudioTrack();
            IsEnabled = false;
            Interlocked.Exchange(ref lipsync, null)?.Dispose();
            morphSubscription.Dispose();
            _uiTimer.Stop();
            // Cancelling wakes the waiting loop, and pending chunks are discarded rather than
            // delivered on a later activation.
            StopSinkLoop();
            DeactivateController();
        }

        private CompositeDisposable StartMorphSubscription()
        {
            var lipScheduler = new EventLoopScheduler();
            // Frames are built on the interval's timer thread and handed to the event-loop
            // scheduler's single thread, so sinks receive them one at a time and in order.
            var morphSubscription = Observable.Interval(TimeSpan.FromMilliseconds(16))
            .Select(_ =>
            {
                float[] valuesCopy;
                using (_weightsLock.EnterScope()) // Safely grab thread-isolated values
                {
                    valuesCopy = new float[_morphWeights.Length];
                    Array.Copy(_morphWeights, valuesCopy, _morphWeights.Length);
                }

                // Slot 12 is reduced by the largest trackpad slot and floored at zero: 0.7 with a
                // maximum of 0.5 gives 0.2, and with 0.9 gives 0. Only the copy is changed, not
                // _morphWeights.
                float maxBlink = Enumerable.Max(valuesCopy[13..]);
                valuesCopy[12] = Math.Max(0f, valuesCopy[12] - maxBlink);

                // Null when no TakeRecorder exists; sinks then receive 0.
                double? timecode = Project.Instance.GetComponent<TakeRecorder>()?.GetRecorderTimeCode();
                return (Values: valuesCopy, Timecode: timecode);
            })
            .ObserveOn(lipScheduler)
            .Subscribe(tuple =>
            {
                // Sinks are looked up on every frame, so sinks added to the owner later are picked
                // up.
                foreach (IDataSink iDataSink in Owner.GetComponents<IDataSink>())
                {
                    iDataSink?.OnBlendshape(tuple.Values, tuple.Timecode ?? 0);
                }
            });

            return new CompositeDisposable(morphSubscription, lipScheduler);
        }

        public void setLipsyncValues(float[] values)
        {
            using (_weightsLock.EnterScope())
            {
                // Skips element 0 of the processor output and copies elements 1–13 into slots
                // 0–12, so the input needs at least 14 elements.
                Array.Copy(values, 1, _morphWeights, 0, 13);
            }
        }

        private void EnqueueAudio(RawAudioChunk chunk)
        {
            double? timecode = Project.Instance.GetComponent<TakeRecorder>()?.GetRecorderTimeCode();
            _audioQueue.Enqueue((chunk, timecode));
            // One release per chunk wakes the sink loop.
            _sinkAudioSignal.Release();
        }


        private void StartAudioSinkLoop()
        {
            // A loop that is still running and not cancelled is reused. After Deactivate it ends
            // once it sees cancellation, and a later Activate starts a new one.
            if (_sinkAudioTask is { IsCompleted: false } && !_sinkAudioCts.IsCancellationRequested)
                return;

            _sinkAudioCts = new CancellationTokenSource();
            _sinkAudioTask = Task.Run(() => SinkAudioLoopAsync(_sinkAudioCts.Token));
        }


        private void StopSinkLoop()
        {
            _sinkAudioCts?.Cancel();
            _audioQueue.Clear();
        }

        private async Task SinkAudioLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation from StopSinkLoop surfaces here and ends the loop.
                    await _sinkAudioSignal.WaitAsync(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                while (_audioQueue.TryDequeue(out var item))
                {
                    var (chunk, timecode) = item;
                    // A chunk with no recorder timecode is delivered at time zero.
                    double timeMs = timecode ?? 0;
                    // Sinks are looked up per chunk, so changes to the owner's components take
                    // effect immediately.
                    IEnumerable<IDataSink> sinks = Owner.GetComponents<IDataSink>();
                    if (sinks is null) continue;   // nothing to do

                    foreach (IDataSink sink in sinks)
                        sink?.OnAudio(chunk.Samples, TimeSpan.FromMilliseconds(timeMs));
                }
            }
        }

        private void SubscribeToSoundMixer()
        {
            // If no SoundMixer exists at activation, track changes are not followed until the next
            // Activate.
            var soundMixer = Project.Instance.GetComponent<SoundMixer>();
            if (soundMixer != null)
            {
                soundMixer.Tracks.CollectionChanged += OnSoundMixerTracksChanged;
            }
        }

        private void UnsubscribeFromSoundMixer()
        {
            var soundMixer = Project.Instance.GetComponent<SoundMixer>();
            if (soundMixer != null)
            {
                soundMixer.Tracks.CollectionChanged -= OnSoundMixerTracksChanged;
            }
        }

        private void OnSoundMixerTracksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Marshalled synchronously to the UI thread because AvailableTracks is bound and is
            // changed here; with no Application nothing happens.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                RefreshAvailableTracks();
                ResubscribeAudioTrack();
            });
        }

        private void RefreshAvailableTracks()
        {
            var soundMixer = Project.Instance.GetComponent<SoundMixer>();
            // Target count is the mixer's tracks plus the None entry.
            var newTracksObjectCount = 1 + (soundMixer?.Tracks?.Count ?? 0);

            // Ensure "None" is always strictly at index 0
            if (AvailableTracks.Count == 0 || AvailableTracks[0] != AudioTrack.None)
            {
                if (AvailableTracks.Count == 0)
                    AvailableTracks.Add(AudioTrack.None);
                else
                    AvailableTracks[0] = AudioTrack.None;
            }

            if (soundMixer?.Tracks != null)
            {
                // Positions are replaced in place instead of clearing the list, so unchanged
                // entries raise no notifications. For example, list [None, A, B, C] with mixer [A,
                // D] replaces B with D and later trims C.
                for (int i = 0; i < soundMixer.Tracks.Count; i++)
                {
                    int targetIndex = i + 1;

                    if (targetIndex < AvailableTracks.Count)
                    {
                        if (AvailableTracks[targetIndex] != soundMixer.Tracks[i])
                            AvailableTracks[targetIndex] = soundMixer.Tracks[i];
                    }
                    else
                    {
                        AvailableTracks.Add(soundMixer.Tracks[i]);
                    }
                }
            }

            // Reset selection index if it drops out of bounds
            if (SelectedTrackId >= 0 && SelectedTrackId + 1 >= newTracksObjectCount)
            {
                SelectedTrackId = -1;
            }

            // Trim leftover tail items (Must loop backwards)
            while (AvailableTracks.Count > newTracksObjectCount)
            {
                AvailableTracks.RemoveAt(AvailableTracks.Count - 1);
            }

            OnPropertyChanged(nameof(SelectedTrack));
        }

        private void UnsubscribeAudioTrack()
        {
            if (_subscribedTrack != null)
            {
                _subscribedTrack.AudioDataArrived -= OnAudioDataArrived;
                _subscribedTrack.RawAudioDataArrived -= OnRawAudioDataArrived;
                _subscribedTrack = null;
            }

            using (_weightsLock.EnterScope())
            {
                // Array.Clear zeroes a contiguous block of memory instantly, 
                // which is vastly faster than a manual foreach loop.
                Array.Clear(_morphWeights, 0, _morphWeights.Length);
            }
        }

        private void ResubscribeAudioTrack()
        {
            // Detaching first keeps a handler from being attached twice to the same track.
            UnsubscribeAudioTrack();

            if (SelectedTrackId < 0)
                return;

            var soundMixer = Project.Instance.GetComponent<SoundMixer>();
            // The id indexes the mixer's Tracks directly, matching the list position id + 1.
            if (soundMixer?.Tracks == null || SelectedTrackId >= soundMixer.Tracks.Count)
                return;

            var track = soundMixer.Tracks[SelectedTrackId];
            if (track != null)
            {
                track.AudioDataArrived += OnAudioDataArrived;
                track.RawAudioDataArrived += OnRawAudioDataArrived;
                _subscribedTrack = track;
            }
        }
        public void SetMorphWeights(float[] values)
        {
            // Arrays shorter than 21 are ignored; longer arrays contribute only their first 21
            // values.
            if (values == null || values.Length < _morphWeights.Length)
                return;

            using (_weightsLock.EnterScope())
            {
                Array.Copy(values, _morphWeights, _morphWeights.Length);
            }
        }       
    }
}
