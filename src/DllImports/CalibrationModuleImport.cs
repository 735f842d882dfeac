// The native calibration library CalibrationModule (CalibrationModule.dll, libCalibrationModule.so), cdecl:
//
//   typedef struct { double Intrinsic[14]; double Extrinsic[16]; } CalibrationData;
//   typedef struct { CalibrationData data[16]; } CalibrationDatas;     // CalibrationDataStructs.MaxCameras
//   typedef DecodedFrame (*GetFrameFunc)(void* camera, int index);     // as in CamKitNeo
//
//   void ExtrinsicFrames(int count, void** cameras, GetFrameFunc frameGetter, CalibrationDatas* calib);
//        // reads each camera's frame through the getter and writes the solved pose of camera i
//        // (row-major 4 x 4) into calib->data[i].Extrinsic; a camera without a pose is left as it is
//   void ResetBundleAdjustor(float markerSizeMetres);   // forgets all observations so far
using CalvaVo.DllImports;
using System;
using System.Runtime.InteropServices;

namespace CalvaVo
{
    /// <summary>
    /// The calibration of every camera of one frame set, indexed like the cameras handed over.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CalibrationDataStructs
    {
        public const int MaxCameras = 16;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCameras)]
        public CalibrationDataStruct[] data;

        public CalibrationDataStructs()
        {
            data = new CalibrationDataStruct[MaxCameras];
        }
    }

    /// <summary>
    /// Wraps the native calibration library, which aligns the cameras in 3D from a marker seen in
    /// their frames. Without the library no pose is solved.
    /// </summary>
    public static class CalibrationModuleImport
    {
        private const string pluginName = "CalibrationModule";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ExtrinsicFramesDelegate(int count, IntPtr cameras, IntPtr frameGetter, ref CalibrationDataStructs calib);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ResetBundleAdjustorDelegate(float markerSize);

        private static readonly IntPtr hModule;
        private static readonly ExtrinsicFramesDelegate ExtrinsicFramesNative;
        private static readonly ResetBundleAdjustorDelegate ResetBundleAdjustorNative;

        static CalibrationModuleImport()
        {
            hModule = Interop.LoadLibrary(pluginName);
            ExtrinsicFramesNative = Interop.GetDelegate<ExtrinsicFramesDelegate>(hModule, "ExtrinsicFrames");
            ResetBundleAdjustorNative = Interop.GetDelegate<ResetBundleAdjustorDelegate>(hModule, "ResetBundleAdjustor");
        }

        /// <summary>
        /// Adds the frame set to the bundle adjustment and fills the Extrinsic of every camera with
        /// a solved pose.
        /// </summary>
        public static void ExtrinsicFrames(int count, IntPtr cameras, IntPtr frameGetter, ref CalibrationDataStructs calib)
        {
            ExtrinsicFramesNative?.Invoke(count, cameras, frameGetter, ref calib);
        }

        /// <summary>
        /// Starts a new alignment with the marker's size in metres.
        /// </summary>
        public static void ResetBundleAdjustor(float markerSizeMetres)
        {
            ResetBundleAdjustorNative?.Invoke(markerSizeMetres);
        }
    }
}
