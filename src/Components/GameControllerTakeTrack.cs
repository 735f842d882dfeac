using CalvaVo.Utilities;
using System;
using System.Windows.Media;

namespace CalvaVo.Components
{
    /// <summary>
    /// Just a parallel track type that conveys there is a Take coming from the Recorder
    /// </summary>
    public class GameControllerTakeTrack : IGameControllerTrack
    {
        /// <summary>
        /// This track has no input stream of its own; playback data comes from the recorder
        /// instead.
        /// </summary>
        public ControllerSourceType SourceType => ControllerSourceType.TakePlayback;
        public MaterialDesignThemes.Wpf.PackIconKind Icon => MaterialDesignThemes.Wpf.PackIconKind.CartArrowDown;
        public Color Color => Colors.Transparent;
        public string Name => "Take";
        /// <summary>
        /// Callers must not subscribe to this track; doing so throws.
        /// </summary>
        public IDisposable Subscribe(IObserver<GameControllerState> observer)
        {
            throw new NotSupportedException();
        }
    }
}
