/*
 * Runs the BVH, FBX and binary glTF exporter plugins on one rig, then parses each file for
 * hierarchy, offsets, sampled values and curves. Each plugin is loaded, initialized with the rig
 * and a JSON settings string, and keyed with poses at times in milliseconds. It is then saved and
 * unloaded. Each test instance gets its own temporary folder, which Dispose deletes with its
 * contents.
 */
using CalvaVo;
using CalvaVo.DllImports;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace CalvaVo.Tests;

public class ExporterTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("calvavo-export").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // Hips (root) with Spine above it and a LeftUpLeg leaf; Head on Spine; bone ids need not be dense.
    private static Skeleton Rig()
    {
        // boneCount is 4, but the bones fill slots 0, 1, 2 and 5. An exporter reading only the
        // first four slots would miss Head and fail every test here.
        var skeleton = new Skeleton { bones = new Bone[Skeleton.MaxBones], boneCount = 4 };
        skeleton.bones[0] = new Bone { name = "Hips", parentIndex = -1, y = 1, qw = 1, sx = 1, sy = 1, sz = 1 };
        skeleton.bones[1] = new Bone { name = "Spine", parentIndex = 0, y = 0.2f, qw = 1, sx = 1, sy = 1, sz = 1 };
        skeleton.bones[2] = new Bone { name = "LeftUpLeg", parentIndex = 0, x = 0.1f, y = -0.05f, qw = 1, sx = 1, sy = 1, sz = 1 };
        skeleton.bones[5] = new Bone { name = "Head", parentIndex = 1, y = 0.5f, qw = 1, sx = 1, sy = 1, sz = 1 };
        return skeleton;
    }

    // The pose at key k: the hips moved k cm forward and the spine turned k * 10 degrees about Y.
    private static Skeleton Pose(int k)
    {
        var skeleton = Rig();
        skeleton.bones[0].z = k * 0.01f;
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, k * 10 * MathF.PI / 180);
        (skeleton.bones[1].qx, skeleton.bones[1].qy, skeleton.bones[1].qz, skeleton.bones[1].qw) = (turn.X, turn.Y, turn.Z, turn.W);
        return skeleton;
    }

    [Fact]
    public void BvhHoldsTheHierarchyAndSamplesTheKeysAtTheFrameTime()
    {
        var plugin = new BvhPlugin();
        Assert.True(plugin.Load());
        var rig = Rig();
        plugin.Initialize(ref rig, "{\"frame_time\":0.016666666666666666}");
        // Keys at 30 fps over 100 ms: seven frames at 60 fps.
        for (int k = 0; k < 4; k++)
        {
            var pose = Pose(k);
            plugin.Key(ref pose, k * 100.0 / 3);
        }
        string file = Path.Combine(folder, "take.bvh");
        plugin.Save(file);
        plugin.Unload();

        var lines = File.ReadAllLines(file);
        var joints = lines.Select(l => l.Trim()).Where(l => l.StartsWith("ROOT") || l.StartsWith("JOINT")).ToArray();
        // Joints come depth-first with children in slot order: Hips, Spine, Spine's child Head,
        // then Hips' second child LeftUpLeg. The two leaves each end in an End Site.
        Assert.Equal(new[] { "ROOT Hips", "JOINT Spine", "JOINT Head", "JOINT LeftUpLeg" }, joints);
        Assert.Contains("OFFSET 0.000000 0.200000 0.000000", lines.Select(l => l.Trim()));
        Assert.Equal(2, lines.Count(l => l.Trim() == "End Site"));
        Assert.Contains("Frames: 7", lines);
        var motion = lines.SkipWhile(l => !l.StartsWith("Frame Time")).Skip(1).ToArray();
        Assert.Equal(7, motion.Length);
        // The middle sample between keys 1 and 2: hips at 1.5 cm, spine at 15 degrees (Yrotation).
        var values = motion[3].Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        // Hips carries 6 channels and each other bone 3, giving 15 values. Frame 3 is at 50 ms,
        // halfway between the keys at 33.3 and 66.7 ms. So index 2, hips Z, is 0.015, and index 8,
        // Spine's third channel, is 15.
        Assert.Equal(6 + 3 * 3, values.Length);
        Assert.Equal(0.015, values[2], 5);
        Assert.Equal(15.0, values[8], 3);
    }

    [Fact]
    public void FbxHoldsTheBonesAsModelsWithCurvesAndTheBlendShapes()
    {
        var plugin = new FbxPlugin();
        Assert.True(plugin.Load());
        var rig = Rig();
        plugin.Initialize(ref rig, "{\"Skeleton\":\"unreal\",\"FbxType\":\"ascii\",\"Version\":\"7400\",\"mapping\":[0,1],\"actor\":\"Actor 1\"}");
        for (int k = 0; k < 3; k++)
        {
            var pose = Pose(k);
            pose.bones[1].x = k * 0.1f; // a moving bone under a parent, as pelvis under root
            plugin.Key(ref pose, k * 20.0);
            // Weights are keyed at the pose times: the first goes 0, 0.5, 1 and the second stays
            // 1.
            plugin.Key(new[] { k * 0.5f, 1f }, k * 20.0);
        }
        string file = Path.Combine(folder, "take.fbx");
        plugin.Save(file);
        plugin.Unload();

        string text = File.ReadAllText(file);
        Assert.StartsWith("; FBX 7.4.0 project file", text);
        Assert.Contains("FBXVersion: 7400", text);
        foreach (var bone in new[] { "Hips", "Spine", "LeftUpLeg", "Head" })
            Assert.Contains($"\"Model::{bone}\", \"LimbNode\"", text);
        Assert.Contains("\"AnimStack::Actor 1\"", text);
        // Translation and rotation curves on the four bones, one curve per blend shape.
        Assert.Equal(8 * 3 + 2, CountOf(text, "AnimationCurve: "));
        // Takes each three-key curve's values from the line after its KeyValueFloat header. The
        // line's first three characters are dropped and the rest is split on commas.
        var curves = text.Split("KeyValueFloat: *3 {").Skip(1)
            .Select(c => c.Split('\n')[1].Trim()[3..].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        // Expected: a 0, 10, 20 degree rotation curve for Spine's turn, the first weight's 0, 0.5,
        // 1, and Spine's x at 0, 0.1, 0.2.
        Assert.Contains(curves, c => Math.Abs(c[0]) < 1e-4 && Math.Abs(c[1] - 10) < 1e-4 && Math.Abs(c[2] - 20) < 1e-4);
        Assert.Contains(curves, c => c.SequenceEqual(new[] { 0, 0.5, 1 }));
        Assert.Contains(curves, c => Math.Abs(c[0]) < 1e-6 && Math.Abs(c[1] - 0.1) < 1e-6 && Math.Abs(c[2] - 0.2) < 1e-6);
        Assert.Contains("\"BlendShape_01\", \"Number\", \"\", \"A+U\"", text);
    }

    [Fact]
    public void GlbHoldsOneNodePerBoneAndOneAnimation()
    {
        var plugin = new GltfPlugin();
        Assert.True(plugin.Load());
        var rig = Rig();
        plugin.Initialize(ref rig, "{}");
        for (int k = 0; k < 3; k++)
        {
            var pose = Pose(k);
            // Keys start at 500 ms. A time accessor max of 0.54 s shows times stored in seconds
            // and not shifted to start at zero.
            plugin.Key(ref pose, 500.0 + k * 20.0);
        }
        string file = Path.Combine(folder, "take.glb");
        plugin.Save(file);
        plugin.Unload();

        var bytes = File.ReadAllBytes(file);
        // The GLB header holds the magic, version 2 and total length. The JSON chunk's length
        // follows at 12, its type at 16 and its text from 20.
        Assert.Equal("glTF", Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(2, BitConverter.ToInt32(bytes, 4));
        Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 8));
        int jsonLength = BitConverter.ToInt32(bytes, 12);
        Assert.Equal("JSON", Encoding.ASCII.GetString(bytes, 16, 4));
        using var json = JsonDocument.Parse(Encoding.UTF8.GetString(bytes, 20, jsonLength));
        var root = json.RootElement;

        var nodes = root.GetProperty("nodes").EnumerateArray().ToArray();
        Assert.Equal(new[] { "Hips", "Spine", "LeftUpLeg", "Head" }, nodes.Select(n => n.GetProperty("name").GetString()));
        // Hips has Spine and LeftUpLeg, nodes 1 and 2, as children and is the scene's root.
        Assert.Equal(new[] { 1, 2 }, nodes[0].GetProperty("children").EnumerateArray().Select(c => c.GetInt32()));
        Assert.Equal(0, root.GetProperty("scenes")[0].GetProperty("nodes")[0].GetInt32());
        var channels = Assert.Single(root.GetProperty("animations").EnumerateArray()).GetProperty("channels");
        Assert.Equal(1 + 4, channels.GetArrayLength());
        var times = root.GetProperty("accessors")[0];
        Assert.Equal(3, times.GetProperty("count").GetInt32());
        Assert.Equal(0.54, times.GetProperty("max")[0].GetDouble(), 5);

        // The binary chunk starts right after the JSON text, and its length must equal the
        // buffer's byteLength.
        int binAt = 20 + jsonLength;
        Assert.Equal(root.GetProperty("buffers")[0].GetProperty("byteLength").GetInt32(), BitConverter.ToInt32(bytes, binAt));
        Assert.Equal(0x004E4942, BitConverter.ToInt32(bytes, binAt + 4));
    }

    private static int CountOf(string text, string part)
    {
        int count = 0;
        // Overlapping matches count too, since each search restarts one character past the last
        // hit.
        for (int at = text.IndexOf(part); at >= 0; at = text.IndexOf(part, at + 1))
            count++;
        return count;
    }
}
