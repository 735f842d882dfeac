using System;

namespace CalvaVo.Components
{
    class TakeRecorder : Component
    {
        public enum State { Ready, Recording, Playback, Paused, Seeking }

        public struct Take
        {
            public string Slate;
            public string Name;
            public DateTime Time;
            public double Duration;
        }

        public TakeRecorder(SceneEntity owner) : base(owner)
        {
        }
    }
}
