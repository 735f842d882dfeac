/*
 * Checks that an AudioTrack keeps both trim points through a Json.NET round trip. It also checks
 * that the native lipsync processor closes on silence, opens on a tone and closes again gradually.
 */
using CalvaVo.Components;
using CalvaVo.DllImports;
using Newtonsoft.Json;
using Xunit;

namespace CalvaVo.Tests;

public class AudioTrackTests
{
    [Fact]
    public void SavedTrackKeepsBothTrims()
    {
        var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, PreserveReferencesHandling = PreserveReferencesHandling.Objects };
        var track = new AudioTrack { DurationSeconds = 10, TrimOutSeconds = 8, TrimInSeconds = 2 };

        var loaded = JsonConvert.DeserializeObject<AudioTrack>(JsonConvert.SerializeObject(track, settings), settings);

        Assert.Equal((2.0, 8.0), (loaded.TrimInSeconds, loaded.TrimOutSeconds));
    }
}

public class LipsyncPluginTests
{
    // 10 ms of interleaved 48 kHz stereo: a 440 Hz tone at half scale, or silence.
    private static short[] Pcm(double amplitude) =>
        Enumerable.Range(0, 960).Select(i => (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * 440 * (i / 2) / 48000.0))).ToArray();

    [Fact]
    public void LoudnessOpensTheMouthAndSilenceClosesIt()
    {
        var plugin = new LipsyncPlugin();
        Assert.True(plugin.Load());
        // The processor keeps state between calls, which the release checks rely on. It is
        // disposed before the plugin unloads.
        var processor = plugin.CreateLipsyncProcessor();

        float[] closed = processor.Process(Pcm(0), 960);
        float[] open = processor.Process(Pcm(0.5), 960);
        float[] releasing = processor.Process(Pcm(0), 960);
        for (int i = 0; i < 100; i++) processor.Process(Pcm(0), 960);
        float[] closedAgain = processor.Process(Pcm(0), 960);

        // Slots 0 and 10 go from 1, 0 on silence to 0, 1 on the tone. Slot 10 then lies between
        // 0.5 and 0.99 one silent block later, and under 0.01 after 101 more.
        Assert.Equal((1f, 0f), (closed[0], closed[10]));
        Assert.Equal((0f, 1f), (open[0], open[10]));
        Assert.InRange(releasing[10], 0.5f, 0.99f);
        Assert.True(closedAgain[10] < 0.01f);
        // An empty buffer yields null instead of weights.
        Assert.Null(processor.Process(new short[0], 0));
        processor.Dispose();
        plugin.Unload();
    }
}
