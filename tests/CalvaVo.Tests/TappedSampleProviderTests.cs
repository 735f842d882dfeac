/*
 * Checks TappedSampleProvider over a constant 0.5 stereo source: with 0.5 from its third argument,
 * it halves the left channel only. It must also keep per-channel peaks until they are read, pass a
 * copy of every read buffer, and cut the output into 960-sample chunks. AudioUtilsTests checks
 * that float-to-short conversion clamps.
 */
using CalvaVo.Components;
using NAudio.Wave;
using Xunit;

namespace CalvaVo.Tests;

public class TappedSampleProviderTests
{
    private class ConstantSource : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public int Read(float[] buffer, int offset, int count)
        {
            Array.Fill(buffer, 0.5f, offset, count);
            return count;
        }
    }

    [Fact]
    public void PansKeepsPeaksAndHandsOnFixedChunks()
    {
        var copies = new List<float[]>();
        var chunks = new List<RawAudioChunk>();
        var tap = new TappedSampleProvider(new ConstantSource(), copies.Add, () => 0.5f, chunks.Add);
        var buffer = new float[1500];

        Assert.Equal(1500, tap.Read(buffer, 0, 1500));
        tap.Read(buffer, 0, 1500);

        Assert.Equal(0.25f, buffer[0]);
        Assert.Equal(0.5f, buffer[1]);
        Assert.Equal((0.25f, 0.5f), tap.ReadAndResetPeaks());
        // Reading the peaks resets them, so a second read gives zeros.
        Assert.Equal((0f, 0f), tap.ReadAndResetPeaks());
        Assert.Equal(2, copies.Count);
        Assert.NotSame(buffer, copies[0]);
        // Two reads of 1500 give 3000 samples, which make three full 960-sample chunks (2880) with
        // 120 left over.
        Assert.Equal(3, chunks.Count);
        Assert.All(chunks, c => Assert.Equal((960, 48000, 2), (c.Samples.Length, c.SampleRate, c.Channels)));
    }
}

public class AudioUtilsTests
{
    [Fact]
    public void ToShortSaturatesInsteadOfWrapping()
    {
        // 1.2 clamps to 32767, -1.5 clamps to -32767, and 0.5 scales to 16383.
        Assert.Equal(new short[] { 32767, -32767, 16383 }, CalvaVo.Utilities.AudioFrameExtension.ToShort(new[] { 1.2f, -1.5f, 0.5f }));
    }
}
