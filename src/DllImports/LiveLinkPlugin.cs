namespace CalvaVo.DllImports
{
    public class LiveLinkPlugin : Plugin
    {
        public override bool Load() => false;
        public override void Unload() { }
        public override bool Configure(string config = null) => false;
    }
}
