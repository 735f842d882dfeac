using CalvaVo.Utilities;
using System;
using System.Windows.Media;

namespace CalvaVo.Components
{
    public enum ControllerSourceType
    {
        Live,
        Virtual,
        TakePlayback
    }

    /// <summary>
    /// A source of controller states: a live pad, a virtual pad or a take's recording.
    /// </summary>
    public interface IGameControllerTrack : IObservable<GameControllerState>
    {
        ControllerSourceType SourceType { get; }
        MaterialDesignThemes.Wpf.PackIconKind Icon { get; }
        Color Color { get; }
        string Name { get; }
    }
}
