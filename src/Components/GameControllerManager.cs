/*
 * Keeps the list of track view models that controllers bind to. One live track follows each
 * connected HID controller, and virtual tracks are added and deleted by the user through undoable
 * commands. Only virtual tracks are serialized, under "ControllerTracks". The commands exist only
 * after Activate, and Deactivate disposes the device collection.
 */
using CalvaVo.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace CalvaVo.Components
{
    public class GameControllerManager : Component
    {
        [JsonProperty("ControllerTracks")]
        GameControllerVirtualTrack[] TracksSerialized
        {
            get
            {
                // Live tracks are filtered out, so a saved project holds just the virtual tracks.
                return Tracks.Select(t => t.gameControllerTrack).OfType<GameControllerVirtualTrack>().ToArray();
            }
            set
            {
                // Loaded tracks are appended, each in a new view model, after any live tracks
                // already present.
                var arr = value ?? Array.Empty<GameControllerVirtualTrack>();
                foreach (var track in arr)
                    Tracks.Add(new GameControllerTrackViewModel(track));
            }
        }

        public HidGameControllerCollection Controllers { get; } = new();
        public ObservableCollection<GameControllerTrackViewModel> Tracks { get; } = new();
        public ICommand AddTrackCommand { get; private set; }
        public ICommand DeleteTrackCommand { get; private set; }

        public GameControllerManager() : this(null)
        {

        }

        public GameControllerManager(SceneEntity owner) : base(owner)
        {
            // The device collection starts its watcher in its own constructor, so devices found
            // from then on reach this handler.
            Controllers.CollectionChanged += OnControllersChanged;
        }

        public override void Activate()
        {
            base.Activate();

            InitCommands();
        }

        public override void Deactivate()
        {
            // Disposes every device and stops the watcher; the Tracks list is not cleared here.
            Controllers.Dispose();
        }

        private void InitCommands()
        {
            // Undo and redo go by equality, which compares names, so removing vm after a redo
            // still removes the new view model that wraps the same track.
            AddTrackCommand = new RelayCommand<object>((_) =>
            {
                var track = new GameControllerVirtualTrack();
                var vm = new GameControllerTrackViewModel(track);
                
                Tracks.Add(vm);
                Project.UndoRedo.Add(new UndoRedoAction(undo: () =>
                {
                    Tracks.Remove(vm);
                    vm.Dispose();
                }, redo: () =>
                {
                    // The same track object is wrapped again, so its name, color and axis survive
                    // an undo and redo.
                    Tracks.Add(new GameControllerTrackViewModel(track));
                }, name: "Add Virtual Controller " + track.Name));
            });

            DeleteTrackCommand = new RelayCommand<object>((param) =>
            {
                // Only a view model passed as the command parameter is deleted; any other
                // parameter does nothing.
                if (param is not GameControllerTrackViewModel vm)
                    return;

                var track = vm.gameControllerTrack;
                Tracks.Remove(vm);
                vm.Dispose();

                Project.UndoRedo.Add(new UndoRedoAction(undo: () =>
                {
                    Tracks.Add(new GameControllerTrackViewModel(track));
                }, redo: () => { 
                    // Remove matches by name here, so it drops the view model that undo re-added,
                    // not only the original instance.
                    Tracks.Remove(vm);
                    vm.Dispose();
                }, name: "Delete Virtual Controller " + vm.Name));
            });

            // A loaded project's view has bound to this manager before Activate made the commands.
            OnPropertyChanged(nameof(AddTrackCommand));
            OnPropertyChanged(nameof(DeleteTrackCommand));
        }

        void OnControllersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled; Replace notifications from device updates fall
            // through.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        // Only the first item of a change is read; the collection adds and removes
                        // devices one at a time.
                        if (e.NewItems?[0] is IHidGameController hid)
                        {
                            var live = new GameControllerLiveTrack(hid);
                            var track = new GameControllerTrackViewModel(live);
                            Tracks.Add(track);
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    {
                        if(e.OldItems?[0] is IHidGameController hid)
                        {
                            // A throwaway live track is built just to compute the name used to
                            // find the existing entry.
                            var live = new GameControllerLiveTrack(hid);
                            var existing = Tracks.FirstOrDefault(vm => vm.gameControllerTrack.Name == live.Name);
                            if (existing != null)
                            {
                                Tracks.Remove(existing);
                                existing.Dispose();
                            }
                        }
                    }
                    break;
            }
        }
    }
}
