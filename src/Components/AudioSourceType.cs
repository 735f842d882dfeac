namespace CalvaVo.Components
{
    /// <summary>
    /// Where a sound mixer track's audio comes from; saved as a number.
    /// </summary>
    public enum AudioSourceType
    {
        None,
        File,
        Microphone,
        TakePlayback
    }
}
