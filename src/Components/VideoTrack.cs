namespace CalvaVo.Components
{
    public class VideoTrack : ViewModelBase
    {
    }
}
