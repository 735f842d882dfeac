/*
 * Checks that a bone's global transform puts its local offset through its parent's rotation and
 * translation.
 */
using CalvaVo;
using System.Numerics;
using Xunit;

namespace CalvaVo.Tests;

public class TrackingTypesTests
{
    [Fact]
    public void GlobalTransformComposesTheParentChain()
    {
        var skeleton = new Skeleton { bones = new Bone[Skeleton.MaxBones] };
        // Root at (0, 1, 0) turned 90 degrees about Y; its child 1 m along the root's local X.
        Quaternion turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2);
        skeleton.bones[0] = new Bone { name = "Hips", parentIndex = -1, y = 1, qx = turn.X, qy = turn.Y, qz = turn.Z, qw = turn.W };
        skeleton.bones[1] = new Bone { name = "Spine", parentIndex = 0, x = 1, qw = 1, sx = 1, sy = 1, sz = 1 };

        Vector3 child = skeleton.GetGlobalTransform(1).Translation;

        // Turning local X (1, 0, 0) by 90 degrees about Y gives (0, 0, -1), and adding the root's
        // (0, 1, 0) gives (0, 1, -1), checked to four decimal places.
        Assert.Equal(0, child.X, 4);
        Assert.Equal(1, child.Y, 4);
        Assert.Equal(-1, child.Z, 4);
        Assert.Equal(new Vector3(0, 1, 0), skeleton.GetGlobalTransform(0).Translation);
    }
}
