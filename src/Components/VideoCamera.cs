namespace CalvaVo.Components
{
    public class VideoCamera : Component
    {
        public VideoCamera(SceneEntity owner) : base(owner)
        {
        }
    }
}
