/*
 * Presents a connected HID controller as a live track by forwarding subscriptions straight to the
 * device's state stream. Its icon marks Joy-Con devices, and its name pairs the device name with a
 * SHA-256 hash of the device id.
 */
using CalvaVo.Utilities;
using System;
using System.Windows.Media;

namespace CalvaVo.Components
{
    public sealed class GameControllerLiveTrack : IGameControllerTrack
    {
        private IHidGameController _gameController;

        public GameControllerLiveTrack(IHidGameController gameController)
        {
            _gameController = gameController;
        }
        public IDisposable Subscribe(IObserver<GameControllerState> observer)
        {
            return _gameController.Subscribe(observer);
        }
        public ControllerSourceType SourceType
            => ControllerSourceType.Live;
        public MaterialDesignThemes.Wpf.PackIconKind Icon
            => _gameController is HidJoyCon ? MaterialDesignThemes.Wpf.PackIconKind.Joystick : MaterialDesignThemes.Wpf.PackIconKind.Controller;
        public Color Color => _gameController.Color;
        /// <summary>
        /// Rebuilt on each read; the manager finds a removed device's track by comparing this
        /// string.
        /// </summary>
        public string Name => _gameController.Information.Name + " " + Utilities.Utilities.GenerateSha256Hash(_gameController.Information.Id);
    }
}
