/*
 * Immutable bundle of audio samples with their sample rate and channel count.
 */
namespace CalvaVo.Components
{
    public readonly struct RawAudioChunk
    {
        public float[] Samples { get; init; }
        public int SampleRate { get; init; }
        public int Channels { get; init; }
    }
}
