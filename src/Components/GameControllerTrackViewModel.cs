/*
 * Wraps any controller track for the views: icon, color, name, whether it can be removed, and live
 * Axis and Battery values. Non-virtual tracks are subscribed to, and each state updates Axis and a
 * battery icon. Virtual tracks copy their axis once, and later edits to Axis are written back into
 * the track. Equality and hashing use only Name, and Dispose ends the subscription.
 */
using MaterialDesignThemes.Wpf;
using CalvaVo.Utilities;
using System;
using System.Windows;
using System.Windows.Media;

namespace CalvaVo.Components
{
    public sealed class GameControllerTrackViewModel : ViewModelBase, IEquatable<GameControllerTrackViewModel>, IDisposable
    {
        public readonly IGameControllerTrack gameControllerTrack;
        private readonly IDisposable subscription;
        public GameControllerTrackViewModel(IGameControllerTrack track)
        {
            gameControllerTrack = track;
            // Virtual tracks get no subscription, so Dispose does nothing for them and their
            // values change only through the Axis setter.
            if (gameControllerTrack is GameControllerVirtualTrack virt)
            {
                Axis = virt.Axis;
                Battery = PackIconKind.Battery;
                return;
            }

            // A take track's Subscribe throws NotSupportedException, so this constructor throws
            // for one.
            subscription = gameControllerTrack.Subscribe(OnState);
        }

        private void OnState(GameControllerState state)
        {
            Axis = state.Axis;
            switch (gameControllerTrack)
            {
                case GameControllerLiveTrack:
                    // The level picks the icon and charging picks its variant; for example, Medium
                    // while charging shows BatteryCharging70. Unknown shows the charging-100 icon
                    // while charging and the plain one otherwise.
                    Battery = state.BatteryLevel switch
                    {
                        global::Windows.Gaming.Input.Preview.GameControllerBatteryLevel.Full => state.ChargingState == global::Windows.Gaming.Input.Preview.GameControllerBatteryChargingState.Charging ? PackIconKind.BatteryCharging100 : PackIconKind.Battery100,
                        global::Windows.Gaming.Input.Preview.GameControllerBatteryLevel.Medium => state.ChargingState == global::Windows.Gaming.Input.Preview.GameControllerBatteryChargingState.Charging ? PackIconKind.BatteryCharging70 : PackIconKind.Battery70,
                        global::Windows.Gaming.Input.Preview.GameControllerBatteryLevel.Low => state.ChargingState == global::Windows.Gaming.Input.Preview.GameControllerBatteryChargingState.Charging ? PackIconKind.BatteryCharging50 : PackIconKind.Battery50,
                        global::Windows.Gaming.Input.Preview.GameControllerBatteryLevel.Empty => state.ChargingState == global::Windows.Gaming.Input.Preview.GameControllerBatteryChargingState.Charging ? PackIconKind.BatteryCharging10 : PackIconKind.Battery10,
                        global::Windows.Gaming.Input.Preview.GameControllerBatteryLevel.Unknown => state.ChargingState == global::Windows.Gaming.Input.Preview.GameControllerBatteryChargingState.Charging ? PackIconKind.BatteryCharging100 : PackIconKind.Battery,
                        _ => PackIconKind.Battery
                    };
                    break;
                case GameControllerVirtualTrack:
                    Battery = PackIconKind.Battery;
                    break;
                default:
                    // Any other track type shows BatteryUnknown.
                    Battery = PackIconKind.BatteryUnknown;
                    break;
            }
        }

        public ControllerSourceType ControllerSourceType => gameControllerTrack.SourceType;
        public PackIconKind Icon => gameControllerTrack.Icon;
		/// <summary>
		/// Live tracks follow hardware and cannot be removed; all others can.
		/// </summary>
		public bool Removable => ControllerSourceType != ControllerSourceType.Live;
		/// <summary>
		/// Each read builds a new brush from the track's color.
		/// </summary>
		public Brush Color => new SolidColorBrush(gameControllerTrack.Color);
		public string Name => gameControllerTrack.Name;
        private Vector _Axis;
        public Vector Axis
        {
            get => _Axis;
            set
            {
                // Skipping equal values avoids redundant notifications and write-backs.
                if (_Axis == value)
                    return;

                _Axis = value;
                OnPropertyChanged(nameof(Axis));

                // Writing back keeps the serialized axis and the virtual track's own state stream
                // in step with edits made here.
                if(gameControllerTrack is GameControllerVirtualTrack virtTrack)
                    virtTrack.Axis = value;
            }
        }
        private PackIconKind _battery;
        public PackIconKind Battery
        {
            get => _battery;
            set
            {
                if (_battery == value) return;
                _battery = value;
                OnPropertyChanged(nameof(Battery));
            }
        }

        /// <summary>
        /// Two view models with the same name are equal even over different tracks; collection
        /// Remove and IndexOf rely on this.
        /// </summary>
        public bool Equals(GameControllerTrackViewModel other)
        {
            return Name == other?.Name;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as GameControllerTrackViewModel);
        }
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public void Dispose()
        {
            subscription?.Dispose();
        }
    }
}
