using System;
using System.Runtime.InteropServices;

namespace CalvaVo.DllImports
{
    /// <summary>
    /// Humanoid slots of the IK rig; each name is a "Label" of the skeleton assets' SkeletonLink,
    /// and the value indexes the 63-slot mapping arrays.
    /// </summary>
    public enum IKRigBoneMapping
    {
        None = -1,
        Hips,
        LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest,
        Count
    }

    /// <summary>
    /// Wraps the native IK library: fits a template skeleton to the tracked keypoints, computes the
    /// rig packet for the links and retargets the fitted pose onto other skeletons.
    /// </summary>
    public class IKRigProcessor : IDisposable
    {
        private const string pluginName = "IKRigModule";
        private const int MaxRigBytes = Skeleton.MaxBones * 7 * sizeof(float) + 1;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DrawLineCallback(float x1, float y1, float z1, float x2, float y2, float z2);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateIKRigDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DestroyIKRigDelegate(IntPtr rig);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FitSkeletonDelegate(IntPtr rig, ref Skeleton template, float[] keypoints, float[] rawKeypoints);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CalculateRigDelegate(IntPtr rig, float[] keypoints, byte[] rig_out, int capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RetargetDelegate(IntPtr rig, ref Skeleton target, int[] mapping);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetDrawLineCallbackDelegate(IntPtr rig, DrawLineCallback callback);

        private static readonly IntPtr hModule = Interop.LoadLibrary(pluginName);
        private static readonly CreateIKRigDelegate CreateIKRig = Interop.GetDelegate<CreateIKRigDelegate>(hModule, "CreateIKRig");
        private static readonly DestroyIKRigDelegate DestroyIKRig = Interop.GetDelegate<DestroyIKRigDelegate>(hModule, "DestroyIKRig");
        private static readonly FitSkeletonDelegate FitSkeletonNative = Interop.GetDelegate<FitSkeletonDelegate>(hModule, "FitSkeleton");
        private static readonly CalculateRigDelegate CalculateRigNative = Interop.GetDelegate<CalculateRigDelegate>(hModule, "CalculateRig");
        private static readonly RetargetDelegate RetargetNative = Interop.GetDelegate<RetargetDelegate>(hModule, "Retarget");
        private static readonly SetDrawLineCallbackDelegate SetDrawLineCallbackNative = Interop.GetDelegate<SetDrawLineCallbackDelegate>(hModule, "SetDrawLineCallback");

        private IntPtr _instance;
        private DrawLineCallback _drawLine;

        public IKRigProcessor()
        {
            _instance = CreateIKRig?.Invoke() ?? IntPtr.Zero;
        }

        /// <summary>
        /// The processor draws the fitted bones through this callback; it is kept alive here.
        /// </summary>
        public void SetDrawLineCallback(DrawLineCallback callback)
        {
            _drawLine = callback;
            if (_instance != IntPtr.Zero)
                SetDrawLineCallbackNative?.Invoke(_instance, callback);
        }

        /// <summary>
        /// Poses the template to the keypoints (160 floats) and raw keypoints (236 floats) and
        /// keeps the pose for CalculateRig and Retarget.
        /// </summary>
        public void FitSkeleton(ref Skeleton template, float[] keypoints, float[] rawKeypoints)
        {
            if (_instance != IntPtr.Zero && FitSkeletonNative != null)
                FitSkeletonNative(_instance, ref template, keypoints, rawKeypoints);
        }

        /// <summary>
        /// The rig packet of the last fit, its last byte free for the actor id; null before a fit.
        /// </summary>
        public byte[] CalculateRig(float[] keypoints)
        {
            if (_instance == IntPtr.Zero || CalculateRigNative == null)
                return null;
            byte[] rig = new byte[MaxRigBytes];
            int size = CalculateRigNative(_instance, keypoints, rig, rig.Length);
            return size > 0 ? rig[..size] : null;
        }

        /// <summary>
        /// Puts the last fitted pose onto the target through the mapping (IKRigBoneMapping slot to
        /// target bone id); null before a fit.
        /// </summary>
        public Skeleton? Retarget(ref Skeleton target, int[] mapping)
        {
            if (_instance == IntPtr.Zero || RetargetNative == null)
                return null;
            return RetargetNative(_instance, ref target, mapping) != 0 ? target : null;
        }

        public void Dispose()
        {
            if (_instance != IntPtr.Zero)
            {
                DestroyIKRig?.Invoke(_instance);
                _instance = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~IKRigProcessor()
        {
            Dispose();
        }
    }
}
