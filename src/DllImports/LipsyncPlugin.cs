using System;

namespace CalvaVo.DllImports
{
    public class LipsyncPlugin : Plugin
    {
        public class Processor : IDisposable
        {
            public void Dispose() { }
        }

        public override bool Load() => false;
        public override void Unload() { }
        public override bool Configure(string config = null) => false;
    }
}
