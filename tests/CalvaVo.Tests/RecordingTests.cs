/*
 * Exercises Recorder's per-take keyframe stores, keyed by slate and then by take name, together
 * with the WLS mocap filter. The stores are filled directly through reflection. One test
 * round-trips a SceneEntity through Json.NET and checks that audio survives within one 16-bit
 * step, that raw keypoints are kept unchanged, and that the in-memory store equals the filter's
 * output. The others check the filter on hand-built signals and how audio and playback reads move
 * the caller's head index.
 */
using CalvaVo.Components;
using CalvaVo.Utilities;
using Newtonsoft.Json;
using System.Reflection;
using Xunit;
using Keyframe = CalvaVo.Components.Recorder.Keyframe;
using TakeStore = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CalvaVo.Components.Recorder.Keyframe>>>;

namespace CalvaVo.Tests;

public class RecordingTests
{
    /// <summary>
    /// A shared take; the tests read only its Slate and Name.
    /// </summary>
    private static readonly TakeRecorder.Take Take = new() { Slate = "Slate_01", Name = "Take_01" };

    // The recorder's stores are filled only while a TakeRecorder records, which needs WPF.
    private static TakeStore Store(Recorder recorder, string field) =>
        (TakeStore)typeof(Recorder).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(recorder)!;

    /// <summary>
    /// Builds count keyframes intervalMs apart, starting at 0 ms, each holding floats values from
    /// value(frame, index). Example: Frames(3, 10.0, …) gives timecodes 0, 10 and 20.
    /// </summary>
    private static List<Keyframe> Frames(int count, double intervalMs, int floats, Func<int, int, float> value) =>
        Enumerable.Range(0, count).Select(i => new Keyframe
        {
            timecode = i * intervalMs,
            keypoints = Enumerable.Range(0, floats).Select(j => value(i, j)).ToArray()
        }).ToList();

    [Fact]
    public void TakeSurvivesTheProjectSerializer()
    {
        var entity = new SceneEntity();
        var recorder = new Recorder(entity);
        var audio = Frames(5, 10.123, 960, (i, j) => MathF.Sin(i * 960 + j));
        // There are 236 floats per frame, in groups of four whose fourth value is 1. The other
        // values alternate by frame, so the filter has something to change.
        var raw = Frames(20, 16.7, 236, (i, j) => j % 4 == 3 ? 1f : (i % 2) * 0.1f + j);
        Store(recorder, "_keyframeAudio")[Take.Slate] = new() { [Take.Name] = audio };
        Store(recorder, "_keyframeKeypoints")[Take.Slate] = new() { [Take.Name] = raw };
        // Type names and object references are preserved, as in the other round-trip tests.
        var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, PreserveReferencesHandling = PreserveReferencesHandling.Objects };

        var loaded = JsonConvert.DeserializeObject<SceneEntity>(JsonConvert.SerializeObject(entity, settings), settings)!.GetComponent<Recorder>()!;

        var loadedAudio = Store(loaded, "_keyframeAudio")[Take.Slate][Take.Name];
        Assert.Equal(audio.Select(f => f.timecode), loadedAudio.Select(f => f.timecode));
        for (int i = 0; i < audio.Count; i++)
            for (int j = 0; j < 960; j++)
                Assert.Equal(audio[i].keypoints[j], loadedAudio[i].keypoints[j], 1.0 / short.MaxValue);

        // The in-memory store must equal the filter run with 83.3 and 10.0 on a copy of the raw
        // frames.
        var filtered = Store(loaded, "_inMemoryKeyframeKeypoints")[Take.Slate][Take.Name];
        // Keypoints are cloned because ApplyWLSFilter writes into the frames in place, and raw
        // must stay unfiltered for the final assertion.
        var expected = raw.Select(f => new Keyframe { timecode = f.timecode, keypoints = (float[])f.keypoints.Clone() }).ToList();
        MocapFilter.ApplyWLSFilter(expected, 83.3f, 10.0f);
        Assert.Equal(expected.SelectMany(f => f.keypoints), filtered.SelectMany(f => f.keypoints));
        // The raw store still holds unfiltered data, so frame 1 matches raw exactly.
        Assert.Equal(raw[1].keypoints, Store(loaded, "_keyframeKeypoints")[Take.Slate][Take.Name][1].keypoints);
    }

    [Fact]
    public void FilterKeepsConstantsSmoothsStepsAndDiscountsUnscoredFrames()
    {
        // Keypoint 0 constant, keypoint 1 a step at frame 10, keypoint 2 an unscored spike at frame 10.
        var frames = Frames(20, 16.67, 12, (i, j) => j switch
        {
            0 => 3f,
            4 => i < 10 ? 0f : 1f,
            8 => i == 10 ? 100f : 0f,
            11 => i == 10 ? 0f : 1f,
            _ => j % 4 == 3 ? 1f : 0f
        });

        // Index 11 sets keypoint 2's score to 0 exactly at its spike frame, so the value of 100
        // there should barely affect the filtered values.
        MocapFilter.ApplyWLSFilter(frames, 83.3f, 10.0f);

        Assert.All(frames, f => Assert.Equal(3f, f.keypoints[0], 5));
        Assert.Equal(0f, frames[0].keypoints[4], 5);
        Assert.Equal(1f, frames[19].keypoints[4], 5);
        // Frames 9 and 10 straddle the step. Both must land strictly between 0.1 and 0.9 and rise
        // in order.
        Assert.InRange(frames[9].keypoints[4], 0.1f, 0.9f);
        Assert.InRange(frames[10].keypoints[4], 0.1f, 0.9f);
        Assert.True(frames[9].keypoints[4] < frames[10].keypoints[4]);
        // With the spike unscored, keypoint 2 stays within 0.01 of zero on every frame.
        Assert.All(frames, f => Assert.InRange(f.keypoints[8], 0f, 0.01f));
    }

    [Fact]
    public void TakeAudioReadsEveryFrameInOrderAndStopsAfterTheLast()
    {
        var recorder = new Recorder(new SceneEntity());
        // Three frames at 0, 10 and 20 ms, each 960 samples.
        Store(recorder, "_keyframeAudio")[Take.Slate] = new() { [Take.Name] = Frames(3, 10.0, 960, (i, j) => i / 10f) };
        int head = 0;

        // Reads run ahead of the clock (the device fills its buffer): frame 0 first, then 1 and 2.
        Assert.Equal(0.0, recorder.GetNextAudioFrame(Take, 0, ref head)!.Value.timecode);
        Assert.Equal(10.0, recorder.GetNextAudioFrame(Take, 0, ref head)!.Value.timecode);
        Assert.Equal(20.0, recorder.GetNextAudioFrame(Take, 0, ref head)!.Value.timecode);
        // After the last frame, reads return null and keep returning null.
        Assert.Null(recorder.GetNextAudioFrame(Take, 30, ref head));
        Assert.Null(recorder.GetNextAudioFrame(Take, 40, ref head));

        // Playing again from the start, or from a point inside the take.
        recorder.SeekAudio(Take, 0, ref head);
        Assert.Equal(0.0, recorder.GetNextAudioFrame(Take, 0, ref head)!.Value.timecode);
        // Seeking to 15 ms resumes from the frame at or before 15, which is the frame at 10 ms.
        recorder.SeekAudio(Take, 15, ref head);
        Assert.Equal(10.0, recorder.GetNextAudioFrame(Take, 15, ref head)!.Value.timecode);
    }

    [Fact]
    public void PlaybackShowsTheFrameBeforeTheClockAndHoldsTheLastPastTheEnd()
    {
        var recorder = new Recorder(new SceneEntity());
        // Thirty frames 33.3 ms apart, each holding its own index.
        var store = new TakeStore { [Take.Slate] = new() { [Take.Name] = Frames(30, 1000.0 / 30, 1, (i, j) => i) } };
        int head = 0;

        // At 480 ms the frame before the clock is 14, since 14 × 33.3 = 466.7 and frame 15 starts
        // at 500.
        Assert.Equal(14f, recorder.GetNextFrameForPlayback(store, Take, 480, ref head)!.Value.keypoints[0]);
        // 990 ms is past frame 29 at 966.7 ms, so the last frame is held and head stops at 29.
        Assert.Equal(29f, recorder.GetNextFrameForPlayback(store, Take, 990, ref head)!.Value.keypoints[0]);
        Assert.Equal(29, head);
        // A clock behind head still finds frame 3, since 100 ≤ 110 < 133.3. This shows head can
        // move backwards.
        Assert.Equal(3f, recorder.GetNextFrameForPlayback(store, Take, 110, ref head)!.Value.keypoints[0]);
    }

    [Fact]
    public void PlaybackOfATakeWithNoFramesGivesNone()
    {
        var recorder = new Recorder(new SceneEntity());
        var store = new TakeStore { [Take.Slate] = new() { [Take.Name] = new List<Keyframe>() } };
        int head = 0;

        // A take with no frames returns null.
        Assert.Null(recorder.GetNextFrameForPlayback(store, Take, 100, ref head));
    }
}
