/*
 * A user-driven controller track with a serialized color, name and axis. Subscribing produces a
 * stream that reports the current Axis about thirty times a second.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using CalvaVo.Utilities;
using Newtonsoft.Json;

namespace CalvaVo.Components
{
    [JsonObject]
    public sealed class GameControllerVirtualTrack : IGameControllerTrack
    {
        [JsonProperty]
        public Color Color { get; set; }
        [JsonProperty]
        public string Name { get; set; }
        [JsonProperty]
        public Vector Axis { get; set; } = new Vector(0, 0);



        public GameControllerVirtualTrack()
        {
            // A shared counter is incremented atomically and wrapped by the sixteen-entry palette:
            // the first track built takes entry 1, and the sixteenth wraps to entry 0.
            // Deserialized tracks still advance the counter before their saved color replaces this
            // one.
            Color = _palette[Interlocked.Increment(ref _colorIndex) % _palette.Length];
            // The suffix is the first four hex characters of a new GUID in upper case, so names
            // are short but not certain to be unique.
            Name = $"Virtual Controller ({System.Guid.NewGuid().ToString().Substring(0,4).ToUpper()})";
        }


        public ControllerSourceType SourceType => ControllerSourceType.Virtual;
        public MaterialDesignThemes.Wpf.PackIconKind Icon => MaterialDesignThemes.Wpf.PackIconKind.Controller;

        private static readonly Color[] _palette = new[]
            {
                Color.FromRgb(255, 102, 178), // neon pink
                Color.FromRgb(255, 204, 0), // yellow
                Color.FromRgb(102, 255, 153), // mint
                Color.FromRgb(102, 204, 255), // sky
                Color.FromRgb(255, 153, 102), // tangerine
                Color.FromRgb(204, 153, 255), // lavender
                Color.FromRgb(255, 102, 153), // raspberry
                Color.FromRgb(51, 255, 204),  // teal aqua
                Color.FromRgb(255, 80, 80),   // red coral
                Color.FromRgb(153, 255, 102), // lime
                Color.FromRgb(255, 204, 153), // peach cream
                Color.FromRgb(153, 153, 255), // periwinkle
                Color.FromRgb(255, 255, 102), // bright yellow
                Color.FromRgb(102, 255, 255), // electric blue
                Color.FromRgb(255, 153, 204), // bubblegum
                Color.FromRgb(102, 255, 102)  // green
            };
        private static int _colorIndex = 0;


        public IDisposable Subscribe(IObserver<GameControllerState> observer)
        {
            // Each subscriber gets its own timer, and Axis is read at every tick, so later changes
            // appear within about 33 ms.
            return Observable.Interval(TimeSpan.FromMilliseconds(33))
                .Select(_ => new GameControllerState() { Axis = Axis })
                .Subscribe(observer);
        }

    }
}
