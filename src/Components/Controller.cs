/*
 * Binds an entity to one game-controller track from the project's GameControllerManager and turns
 * that track's stream of states into a smoothed TrackpadValue. Only CurrentTrackName is
 * serialized. Activate hooks the manager's track list and binds by that saved name. Later list
 * changes rebind it whenever the bound instance is gone. Deactivate unhooks the list and clears
 * the track, which also ends the stream subscription.
 */
using CalvaVo.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace CalvaVo.Components
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Controller : ViewModelBase
    {
        /// <summary>
        /// Null when the project has no GameControllerManager; callers here use null-conditional
        /// access for that case.
        /// </summary>
        public static ObservableCollection<GameControllerTrackViewModel> Tracks
        {
            get => Project.Instance.GetComponent<GameControllerManager>()?.Tracks;
        }
        string _trackName;

        [JsonProperty]
        public string CurrentTrackName
        {
            get => _trackName;
            set
            {
                if (_trackName == value)
                    return;

                _trackName = value;
                OnPropertyChanged(nameof(CurrentTrackName));
            }
        }
        /// <summary>
        /// Replacing the subscription disposes the previous one first, so switching tracks never
        /// leaves two streams writing TrackpadValue.
        /// </summary>
        IDisposable subscription
        {
            get => _subscription;
            set
            { 
                _subscription?.Dispose(); 
                _subscription = value;
            }
        }
        IDisposable _subscription;
        GameControllerTrackViewModel _currentTrack;
        public GameControllerTrackViewModel CurrentTrack
        {
            get => _currentTrack;
            set
            {
                if (_currentTrack == value)
                    return;

                // Unbinding resets the pad to zero rather than leaving the last reading.
                if (value == null)
                    TrackpadValue = new Vector(0, 0);

                _currentTrack = value;
                OnPropertyChanged(nameof(CurrentTrack));
                // The name is kept when the track is cleared, so a later Activate can find the
                // same track again.
                if(value != null)
                    CurrentTrackName = value.Name;

                // A null track yields a null subscription, which still disposes the old one
                // through the setter.
                subscription = value?.gameControllerTrack.Subscribe((state) =>
                {
                    SetTrackpadValue(state.Axis);
                });
            }
        }
        private Vector _trackpadValue;
        public Vector TrackpadValue
        {
            get => _trackpadValue;
            set
            {
                _trackpadValue = value;
                OnPropertyChanged(nameof(TrackpadValue));
            }
        }

        private void SetTrackpadValue(Vector axis)
        {
            // Without a recorder, live input always applies. With one, playback, seeking or a
            // loaded take own the value, and live input is dropped.
            var recorder = Project.Instance.GetComponent<TakeRecorder>();
            if (recorder != null)
                if (recorder.CurrentState == TakeRecorder.State.Playback || recorder.CurrentState == TakeRecorder.State.Seeking || recorder.LoadedTake.HasValue)
                    return;

            // Exponential smoothing with half weight on the old value: starting at (0,0) with axis
            // (1,0), successive states give (0.5,0), then (0.75,0), then (0.875,0).
            var weight = 0.5;
            TrackpadValue = weight * TrackpadValue + (1f - weight) * axis;
        }

        public Controller()
        {
        }

        /// <summary>
        /// Called with null arguments from Activate; it only binds when no track is set yet or the
        /// set one has left the list, matching the saved name.
        /// </summary>
        void Tracks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Tracks compare by name, so a re-added track of the same name is not the bound one.
            if (CurrentTrack == null || Tracks?.Any(track => ReferenceEquals(track, CurrentTrack)) != true)
                CurrentTrack = Tracks?.FirstOrDefault(track => track.Name == CurrentTrackName);

            if (CurrentTrack != null)
                CurrentTrackName = CurrentTrack.Name;
        }

        public void Activate()
        {
            var manager = Project.Instance.GetComponent<GameControllerManager>();
            var tracks = manager?.Tracks;
            if (tracks != null)
                tracks.CollectionChanged += Tracks_CollectionChanged;
            // Running the handler once binds immediately, without waiting for the list to change.
            Tracks_CollectionChanged(null, null);
        }

        public void Deactivate()
        {
            var manager = Project.Instance.GetComponent<GameControllerManager>();
            var tracks = manager?.Tracks;
            if (tracks != null)
                tracks.CollectionChanged -= Tracks_CollectionChanged;
            // Clearing the track disposes the subscription; Activate binds the saved name again.
            CurrentTrack = null;
        }
    }
}
