/*
 * Where a video track's frames come from: nothing, webcam or file.
 */
namespace CalvaVo.Components
{
    public enum VideoSourceType
    {
        None,
        Webcam,
        File
    }
}
