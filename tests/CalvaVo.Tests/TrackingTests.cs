/*
 * Covers the scene and tracking types. Transform is checked for matrix, quaternion and Euler
 * conversions and for its setters. SceneEntity is checked for its one-component-per-type rule and
 * its Json.NET round trip. The embedded skeleton assets are checked against their parsed bones and
 * mapping. IKRigProcessor fits a template skeleton to a synthetic pose, builds a rig packet and
 * retargets onto a Mixamo skeleton. Components are attached by constructing them with their
 * entity, which already holds a Transform.
 */
using CalvaVo;
using CalvaVo.Components;
using CalvaVo.DllImports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using System.Numerics;
using Xunit;

namespace CalvaVo.Tests;

public class TransformTests
{
    [Fact]
    public void NewTransformStartsAtIdentity()
    {
        var transform = new SceneEntity().GetComponent<Transform>();

        Assert.Equal(Quaternion.Identity, transform.Quat);
        Assert.Equal(Matrix4x4.Identity, transform.TransformM);
    }

    [Fact]
    public void ComposeDecomposeAndEulerAgree()
    {
        Quaternion q = Transform.ToQuaternion(new Vector3(10, 20, 30));
        // ToQuaternion treats (x, y, z) degrees as pitch, yaw and roll: yaw 20 from Y, pitch 10
        // from X, roll 30 from Z.
        Quaternion expected = Quaternion.CreateFromYawPitchRoll(20 * Transform.DegreesToRad, 10 * Transform.DegreesToRad, 30 * Transform.DegreesToRad);
        // A dot product of unit quaternions near ±1 means the same rotation. Abs accepts both q
        // and -q, which rotate alike.
        Assert.True(MathF.Abs(Quaternion.Dot(q, expected)) > 0.99999f);
        Vector3 euler = Transform.ToEulerAngles(q);
        Assert.Equal(10, euler.X, 3);
        Assert.Equal(20, euler.Y, 3);
        Assert.Equal(30, euler.Z, 3);

        Transform.DecomposeTransform(Transform.ComposeTransform(new Vector3(1, 2, 3), q, new Vector3(2, 3, 4)), out Vector3 position, out Quaternion rotation, out Vector3 scale);

        Assert.True(Vector3.Distance(new Vector3(1, 2, 3), position) < 1e-5f);
        Assert.True(Vector3.Distance(new Vector3(2, 3, 4), scale) < 1e-5f);
        Assert.True(MathF.Abs(Quaternion.Dot(q, rotation)) > 0.99999f);
    }

    [Fact]
    public void WholeSettersMoveTheMatrix()
    {
        var transform = new SceneEntity().GetComponent<Transform>();

        transform.Position = new Vector3(1, 2, 3);
        transform.Rotation = new Vector3(0, 90, 0);
        transform.Scale = new Vector3(2, 2, 2);

        // Rotation (0, 90, 0) is a yaw of 90°, or π/2 radians.
        Quaternion turn = Quaternion.CreateFromYawPitchRoll(MathF.PI / 2, 0, 0);
        Assert.True(MathF.Abs(Quaternion.Dot(turn, transform.Quat)) > 0.99999f);
        Transform.DecomposeTransform(transform.TransformM, out Vector3 position, out Quaternion rotation, out Vector3 scale);
        Assert.Equal(new Vector3(1, 2, 3), position);
        Assert.True(MathF.Abs(Quaternion.Dot(turn, rotation)) > 0.99999f);
        Assert.True(Vector3.Distance(new Vector3(2, 2, 2), scale) < 1e-5f);
        // The per-axis setters still recompose from the whole values.
        transform.PosX = 5;
        Assert.Equal(new Vector3(5, 2, 3), transform.TransformM.Translation);

        // A typed angle reads back as typed and raises none of the whole-value names that
        // TransformView takes for an undo or redo restore.
        transform.Rotation = new Vector3(10, 20, 30);
        // Listening starts only after the whole Rotation is set, so only the RotY change's
        // notifications are recorded.
        var raised = new List<string>();
        transform.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        transform.RotY = 50;
        Assert.Equal(new Vector3(10, 50, 30), transform.Rotation);
        Assert.DoesNotContain(nameof(Transform.Rotation), raised);
        Assert.DoesNotContain(nameof(Transform.Scale), raised);
        // The matrix is rebuilt from the typed angles.
        Assert.Equal(Transform.ComposeTransform(transform.Position, Transform.ToQuaternion(new Vector3(10, 50, 30)), transform.Scale), transform.TransformM);
    }
}

public class SceneEntityTests
{
    [Fact]
    public void SecondComponentOfATypeIsRefusedAndTransformKept()
    {
        var entity = new SceneEntity();
        // Constructing Actor with the entity attaches it next to the Transform already there.
        var actor = new Actor(entity);
        var transform = entity.GetComponent<Transform>();

        Assert.False(entity.AddComponent(new Actor()));
        // Removing the Transform is ignored, so the order stays Transform then Actor.
        entity.RemoveComponent(transform);

        Assert.Equal(new Component[] { transform, actor }, entity.Components);
    }

    [Fact]
    public void AddingAComponentToAnActiveEntityKeepsItsId()
    {
        var entity = new SceneEntity { IsActive = true };
        var id = entity.EntityId;

        new Actor(entity);

        Assert.True(entity.IsActive);
        // Adding a component while the entity is active must not change its id.
        Assert.Equal(id, entity.EntityId);
    }

    [Fact]
    public void JsonRoundTripKeepsComponentsAndOwner()
    {
        var entity = new SceneEntity { Name = "Actor_1" };
        new Actor(entity) { Name = "Bob" };
        entity.GetComponent<Transform>().Position = new Vector3(1, 2, 3);
        var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, PreserveReferencesHandling = PreserveReferencesHandling.Objects };

        string json = JsonConvert.SerializeObject(new ObservableCollection<SceneEntity> { entity }, settings);
        var loaded = Assert.Single(JsonConvert.DeserializeObject<ObservableCollection<SceneEntity>>(json, settings));

        Assert.Equal(2, loaded.Components.Count);
        // With references preserved, each component's Owner resolves to the same loaded entity
        // object.
        Assert.All(loaded.Components, c => Assert.Same(loaded, c.Owner));
        Assert.Equal("Bob", loaded.GetComponent<Actor>().Name);
        Assert.Equal(new Vector3(1, 2, 3), loaded.GetComponent<Transform>().TransformM.Translation);
    }
}

public class SkeletonAssetTests
{
    [Theory]
    [InlineData("NeoBot.json")]
    [InlineData("SKM_Manny.json")]
    [InlineData("Mixamo.json")]
    [InlineData("LannoTix.json")]
    public void ParseSkeletonDataReadsEveryBoneAndLink(string asset)
    {
        // The asset JSON is read directly to compare against what ParseSkeletonData returns.
        using var stream = typeof(Transform).Assembly.GetManifestResourceStream("CalvaVo.Resources.Assets." + asset);
        JObject file = JObject.Parse(new StreamReader(stream).ReadToEnd());

        Recorder.SkeletonInfo info = Recorder.ParseSkeletonData(asset);

        Assert.Equal(-1, info.skeleton.bones[0].parentIndex);
        foreach (JToken bone in file["Skeleton"])
            Assert.Equal((string)bone["name"], info.skeleton.bones[(int)bone["id"]].name);
        foreach (JToken link in file["SkeletonLink"])
        {
            // Each SkeletonLink label names an IKRigBoneMapping value. The bone that slot maps to
            // must be the one named in data.
            int slot = (int)Enum.Parse<IKRigBoneMapping>((string)link["Label"]);
            Assert.Equal((string)link["data"], info.skeleton.bones[info.mapping[slot]].name);
            // The template's bone ids are the mapping slots.
            if (asset == "NeoBot.json")
                Assert.Equal(slot, info.mapping[slot]);
        }
    }
}

public class IKRigProcessorTests
{
    // A person at (1, 0.95, 2) facing +z, the left arm held straight forward.
    private static readonly Dictionary<int, Vector3> pose = new()
    {
        [3] = new(1.07f, 1.62f, 2), [4] = new(0.93f, 1.62f, 2),          // ears
        [5] = new(1.17f, 1.37f, 2), [6] = new(0.83f, 1.37f, 2),          // shoulders
        [7] = new(1.17f, 1.37f, 2.3f), [8] = new(0.80f, 1.09f, 2),       // elbows
        [9] = new(1.17f, 1.37f, 2.55f), [10] = new(0.78f, 0.84f, 2.03f), // wrists
        [11] = new(1.09f, 0.9f, 2), [12] = new(0.91f, 0.9f, 2),          // hips
        [13] = new(1.09f, 0.48f, 2.01f), [14] = new(0.91f, 0.48f, 2.01f),
        [15] = new(1.09f, 0.06f, 2), [16] = new(0.91f, 0.06f, 2),
        [17] = new(1.1f, 0, 2.13f), [20] = new(0.9f, 0, 2.13f),
        [23] = new(1, 0.95f, 2),
    };

    /// <summary>
    /// Packs the pose into count × 4 floats (x, y, z, score). Listed indices get score 1, and every
    /// other keypoint stays all zero.
    /// </summary>
    private static float[] Keypoints(int count)
    {
        var keypoints = new float[count * 4];
        foreach (var (i, p) in pose)
            new[] { p.X, p.Y, p.Z, 1 }.CopyTo(keypoints, i * 4);
        return keypoints;
    }

    /// <summary>
    /// The unit vector between two bones' global positions.
    /// </summary>
    private static Vector3 Direction(Skeleton skeleton, int from, int to) =>
        Vector3.Normalize(skeleton.GetGlobalTransform(to).Translation - skeleton.GetGlobalTransform(from).Translation);

    [Fact]
    public void FitThenRetargetPosesTheSkeleton()
    {
        using var rig = new IKRigProcessor();
        int lines = 0;
        rig.SetDrawLineCallback((x1, y1, z1, x2, y2, z2) => lines++);
        var mixamo = Recorder.ParseSkeletonData("Mixamo.json");
        var target = Recorder.CloneSkeleton(in mixamo.skeleton);
        // Before FitSkeleton, both CalculateRig and Retarget return null.
        Assert.Null(rig.CalculateRig(Keypoints(40)));
        Assert.Null(rig.Retarget(ref target, mixamo.mapping));

        var neoBot = Recorder.ParseSkeletonData("NeoBot.json");
        var template = Recorder.CloneSkeleton(in neoBot.skeleton);
        template.boneCount = template.bones.Length;
        // Fitting uses a 40-keypoint set and a 59-keypoint set built from the same pose.
        rig.FitSkeleton(ref template, Keypoints(40), Keypoints(59));
        byte[] packet = rig.CalculateRig(Keypoints(40));
        Skeleton posed = rig.Retarget(ref target, mixamo.mapping).Value;

        Vector3 forward = Vector3.UnitZ;
        // Across fit, rig and retarget, the draw-line callback is called exactly 20 times.
        Assert.Equal(20, lines);
        // The template root lands on keypoint 23, the person's position (1, 0.95, 2).
        Assert.Equal(new Vector3(1, 0.95f, 2), template.GetGlobalTransform(0).Translation);
        Assert.True(Vector3.Dot(forward, Direction(template, (int)IKRigBoneMapping.LeftUpperArm, (int)IKRigBoneMapping.LeftLowerArm)) > 0.999f);
        // The packet is 21 records of 7 floats plus one trailing byte: 21 × 7 × 4 + 1 = 589 bytes.
        // The trailing byte is 0 here.
        Assert.Equal(21 * 7 * sizeof(float) + 1, packet.Length);
        Assert.Equal(0, packet[^1]);
        // The third float of the first record is 2, which equals the person's z.
        Assert.Equal(2f, BitConverter.ToSingle(packet, 2 * sizeof(float)));
        int arm = mixamo.mapping[(int)IKRigBoneMapping.LeftUpperArm], forearm = mixamo.mapping[(int)IKRigBoneMapping.LeftLowerArm];
        Assert.True(Vector3.Dot(forward, Direction(posed, arm, forearm)) > 0.999f);
        // Retarget places the Mixamo root at the same point, within 1e-5.
        Assert.True(Vector3.Distance(new Vector3(1, 0.95f, 2), posed.GetGlobalTransform(0).Translation) < 1e-5f);
    }
}
