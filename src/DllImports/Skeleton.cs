using System.Numerics;
using System.Runtime.InteropServices;

namespace CalvaVo
{
    /// <summary>
    /// A bone's local pose; parentIndex is -1 for the root. The layout is shared with the native
    /// libraries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Bone
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string name;
        public int parentIndex;
        public float x, y, z;
        public float qx, qy, qz, qw;
        public float sx, sy, sz;
    }

    /// <summary>
    /// A tracked person: bones indexed by bone id, 40 keypoints and 59 raw keypoints as
    /// x, y, z, score. tracking_state is 1 while tracked.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Skeleton
    {
        public const int MaxBones = 120;

        public int tracking_state;
        public int boneCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxBones)]
        public Bone[] bones;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 160)]
        public float[] keypoints;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 236)]
        public float[] raw_keypoints;

        /// <summary>
        /// The bone's local scale, rotation and translation (row vectors) times its parent's
        /// global transform; a zero scale counts as 1.
        /// </summary>
        public Matrix4x4 GetGlobalTransform(int bone)
        {
            Matrix4x4 global = Matrix4x4.Identity;
            for (int i = bone; i >= 0 && i < bones.Length; i = bones[i].parentIndex)
            {
                Bone b = bones[i];
                Vector3 scale = new Vector3(b.sx == 0 ? 1 : b.sx, b.sy == 0 ? 1 : b.sy, b.sz == 0 ? 1 : b.sz);
                Quaternion rotation = b.qx == 0 && b.qy == 0 && b.qz == 0 && b.qw == 0 ? Quaternion.Identity : new Quaternion(b.qx, b.qy, b.qz, b.qw);
                global *= Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(b.x, b.y, b.z);
            }
            return global;
        }
    }

    /// <summary>
    /// What the pose processor fills: one skeleton per actor slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Actors
    {
        public const int MaxActors = 16;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxActors)]
        public Skeleton[] skeletons;
    }

    /// <summary>
    /// A camera's intrinsics (3 x 3 matrix and 5 distortion terms, then room for more) and its
    /// extrinsic as a row-major 4 x 4 matrix with the translation at 3, 7 and 11.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CalibrationDataStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
        public double[] Intrinsic;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public double[] Extrinsic;
    }

    /// <summary>
    /// What the pose processor draws into the camera frames.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessorFlags
    {
        public byte drawSkeleton;
        public byte drawBoundingBox;
        public byte reserved;
    }
}
