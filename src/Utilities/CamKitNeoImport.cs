// The native camera library CamKitNeo (CamKitNeo.dll, libCamKitNeo.so), cdecl, strings UTF-8:
//
//   typedef struct { unsigned char* buffer; int width; int height; } DecodedFrame;  // BGR24, stride = width * 3
//   typedef DecodedFrame (*GetFrameFunc)(void* camera, int index);
//   typedef void (*FrameArrivedCallback)(void* camera, GetFrameFunc frameGetter, void* user);
//   typedef void (*FramesArrivedCallback)(int count, void** cameras, GetFrameFunc frameGetter, void* user);
//   typedef void (*DeviceWatcherCallback)(void);
//
//   void InitializeCamKit(void);
//   void SetFramesArrivedCallback(FramesArrivedCallback callback);
//   void SetDeviceWatcherCallback(DeviceWatcherCallback callback);          // NULL unregisters
//   const char* GetCameraNames(void);                    // "Name@id" entries separated by '\n'
//   const char* GetCameraCapabilities(const char* camera); // "640x480@30" entries separated by '\n'
//   void* StartCamera(const char* camera, const char* capability, FrameArrivedCallback callback, void* user);
//                                                        // the device handle, NULL on failure; several
//                                                        // callbacks may be started on one device
//   void StopCamera(const char* camera, FrameArrivedCallback callback, void* user);
//   void* OpenVideoFile(const char* path, const char* logicalName);   // NULL on failure
//   void CloseVideoFile(void* camera);
//   double GetPlaybackCameraDuration(void* camera);      // seconds
//   double GetPlaybackCameraFPS(void* camera);
//   void SeekPlaybackCamera(void* camera, double seconds);
//   DecodedFrame GetPlaybackCurrentFrame(void* camera, int index);
//   void AddPlaybackCameraCallback(void* camera, FrameArrivedCallback callback, void* user);
//   void RemovePlaybackCameraCallback(void* camera, FrameArrivedCallback callback, void* user);
//   void StartPlaybackLoop(int count, void** cameras, double fps, double startSeconds);
//   void PausePlaybackLoop(void);
//   void ResumePlaybackLoop(void);
//   void StopPlaybackLoop(void);
//   double GetPlaybackPosition(void);                    // seconds
//   void SetPlaybackPosition(double seconds);
//   int PrepareRecordingToFile(const char* cameraId, const char* path);  // non-zero on success
//   void CommitAllRecordings(void);
//   void StopRecordingToFile(const char* cameraId);
//
// The returned strings belong to the library and stay valid until its next call. Live frame buffers
// are valid during the callback, playback buffers until the next decode.
using CalvaVo.DllImports;
using System;
using System.Runtime.InteropServices;

namespace CalvaVo.Utilities
{
    [StructLayout(LayoutKind.Sequential)]
    public struct DecodedFrame
    {
        public IntPtr buffer;
        public int width;
        public int height;
    }

    /// <summary>
    /// Wraps the native camera library. Without the library there are no cameras, handles are
    /// IntPtr.Zero and nothing starts.
    /// </summary>
    public static class CamKitNeoImport
    {
        private const string pluginName = "CamKitNeo";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FrameArrivedCallback(IntPtr camera, IntPtr frameGetter, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FramesArrivedCallback(int count, IntPtr cameras, IntPtr frameGetter, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeviceWatcherCallback();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate DecodedFrame GetFrameFunc(IntPtr camera, int index);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ActionDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetFramesArrivedCallbackDelegate(FramesArrivedCallback callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetDeviceWatcherCallbackDelegate(DeviceWatcherCallback callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetCameraNamesDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetCameraCapabilitiesDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string camera);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr StartCameraDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string camera, [MarshalAs(UnmanagedType.LPUTF8Str)] string capability, FrameArrivedCallback callback, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void StopCameraDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string camera, FrameArrivedCallback callback, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr OpenVideoFileDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string logicalName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CameraDelegate(IntPtr camera);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate double CameraValueDelegate(IntPtr camera);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SeekPlaybackCameraDelegate(IntPtr camera, double seconds);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate DecodedFrame GetPlaybackCurrentFrameDelegate(IntPtr camera, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PlaybackCameraCallbackDelegate(IntPtr camera, FrameArrivedCallback callback, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void StartPlaybackLoopDelegate(int count, IntPtr[] cameras, double fps, double startSeconds);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate double GetPlaybackPositionDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetPlaybackPositionDelegate(double seconds);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PrepareRecordingToFileDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string cameraId, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void StopRecordingToFileDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string cameraId);

        private static readonly IntPtr hModule;
        private static readonly ActionDelegate InitializeCamKitNative, CommitAllRecordingsNative, PausePlaybackLoopNative, ResumePlaybackLoopNative, StopPlaybackLoopNative;
        private static readonly SetFramesArrivedCallbackDelegate SetFramesArrivedCallbackNative;
        private static readonly SetDeviceWatcherCallbackDelegate SetDeviceWatcherCallbackNative;
        private static readonly GetCameraNamesDelegate GetCameraNamesNative;
        private static readonly GetCameraCapabilitiesDelegate GetCameraCapabilitiesNative;
        private static readonly StartCameraDelegate StartCameraNative;
        private static readonly StopCameraDelegate StopCameraNative;
        private static readonly OpenVideoFileDelegate OpenVideoFileNative;
        private static readonly CameraDelegate CloseVideoFileNative;
        private static readonly CameraValueDelegate GetPlaybackCameraDurationNative, GetPlaybackCameraFPSNative;
        private static readonly SeekPlaybackCameraDelegate SeekPlaybackCameraNative;
        private static readonly GetPlaybackCurrentFrameDelegate GetPlaybackCurrentFrameNative;
        private static readonly PlaybackCameraCallbackDelegate AddPlaybackCameraCallbackNative, RemovePlaybackCameraCallbackNative;
        private static readonly StartPlaybackLoopDelegate StartPlaybackLoopNative;
        private static readonly GetPlaybackPositionDelegate GetPlaybackPositionNative;
        private static readonly SetPlaybackPositionDelegate SetPlaybackPositionNative;
        private static readonly PrepareRecordingToFileDelegate PrepareRecordingToFileNative;
        private static readonly StopRecordingToFileDelegate StopRecordingToFileNative;

        static CamKitNeoImport()
        {
            hModule = Interop.LoadLibrary(pluginName);
            InitializeCamKitNative = Interop.GetDelegate<ActionDelegate>(hModule, "InitializeCamKit");
            SetFramesArrivedCallbackNative = Interop.GetDelegate<SetFramesArrivedCallbackDelegate>(hModule, "SetFramesArrivedCallback");
            SetDeviceWatcherCallbackNative = Interop.GetDelegate<SetDeviceWatcherCallbackDelegate>(hModule, "SetDeviceWatcherCallback");
            GetCameraNamesNative = Interop.GetDelegate<GetCameraNamesDelegate>(hModule, "GetCameraNames");
            GetCameraCapabilitiesNative = Interop.GetDelegate<GetCameraCapabilitiesDelegate>(hModule, "GetCameraCapabilities");
            StartCameraNative = Interop.GetDelegate<StartCameraDelegate>(hModule, "StartCamera");
            StopCameraNative = Interop.GetDelegate<StopCameraDelegate>(hModule, "StopCamera");
            OpenVideoFileNative = Interop.GetDelegate<OpenVideoFileDelegate>(hModule, "OpenVideoFile");
            CloseVideoFileNative = Interop.GetDelegate<CameraDelegate>(hModule, "CloseVideoFile");
            GetPlaybackCameraDurationNative = Interop.GetDelegate<CameraValueDelegate>(hModule, "GetPlaybackCameraDuration");
            GetPlaybackCameraFPSNative = Interop.GetDelegate<CameraValueDelegate>(hModule, "GetPlaybackCameraFPS");
            SeekPlaybackCameraNative = Interop.GetDelegate<SeekPlaybackCameraDelegate>(hModule, "SeekPlaybackCamera");
            GetPlaybackCurrentFrameNative = Interop.GetDelegate<GetPlaybackCurrentFrameDelegate>(hModule, "GetPlaybackCurrentFrame");
            AddPlaybackCameraCallbackNative = Interop.GetDelegate<PlaybackCameraCallbackDelegate>(hModule, "AddPlaybackCameraCallback");
            RemovePlaybackCameraCallbackNative = Interop.GetDelegate<PlaybackCameraCallbackDelegate>(hModule, "RemovePlaybackCameraCallback");
            StartPlaybackLoopNative = Interop.GetDelegate<StartPlaybackLoopDelegate>(hModule, "StartPlaybackLoop");
            PausePlaybackLoopNative = Interop.GetDelegate<ActionDelegate>(hModule, "PausePlaybackLoop");
            ResumePlaybackLoopNative = Interop.GetDelegate<ActionDelegate>(hModule, "ResumePlaybackLoop");
            StopPlaybackLoopNative = Interop.GetDelegate<ActionDelegate>(hModule, "StopPlaybackLoop");
            GetPlaybackPositionNative = Interop.GetDelegate<GetPlaybackPositionDelegate>(hModule, "GetPlaybackPosition");
            SetPlaybackPositionNative = Interop.GetDelegate<SetPlaybackPositionDelegate>(hModule, "SetPlaybackPosition");
            PrepareRecordingToFileNative = Interop.GetDelegate<PrepareRecordingToFileDelegate>(hModule, "PrepareRecordingToFile");
            CommitAllRecordingsNative = Interop.GetDelegate<ActionDelegate>(hModule, "CommitAllRecordings");
            StopRecordingToFileNative = Interop.GetDelegate<StopRecordingToFileDelegate>(hModule, "StopRecordingToFile");
        }

        /// <summary>
        /// Splits a '\n'-separated list returned by the library; empty without one.
        /// </summary>
        private static string[] ReadList(IntPtr list)
        {
            string text = list == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(list);
            return string.IsNullOrEmpty(text) ? Array.Empty<string>() : text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        public static void InitializeCamKit()
        {
            InitializeCamKitNative?.Invoke();
        }

        /// <summary>
        /// The caller keeps the delegate alive while the library may call it.
        /// </summary>
        public static void SetFramesArrivedCallback(FramesArrivedCallback callback)
        {
            SetFramesArrivedCallbackNative?.Invoke(callback);
        }

        /// <summary>
        /// Null unregisters; the caller keeps the delegate alive otherwise.
        /// </summary>
        public static void SetDeviceWatcherCallback(DeviceWatcherCallback callback)
        {
            SetDeviceWatcherCallbackNative?.Invoke(callback);
        }

        /// <summary>
        /// The devices as "Name@id".
        /// </summary>
        public static string[] GetCameraNames()
        {
            return GetCameraNamesNative == null ? Array.Empty<string>() : ReadList(GetCameraNamesNative());
        }

        /// <summary>
        /// The device's capabilities as "640x480@30"; empty for an unknown device.
        /// </summary>
        public static string[] GetCameraCapabilities(string camera)
        {
            return GetCameraCapabilitiesNative == null ? Array.Empty<string>() : ReadList(GetCameraCapabilitiesNative(camera));
        }

        /// <summary>
        /// Adds the callback to the device, starting it if needed; returns the device handle, or
        /// IntPtr.Zero when it could not start.
        /// </summary>
        public static IntPtr StartCamera(string camera, string capability, FrameArrivedCallback callback, IntPtr user)
        {
            return StartCameraNative == null ? IntPtr.Zero : StartCameraNative(camera, capability, callback, user);
        }

        /// <summary>
        /// Removes the callback; the device stops when no callback is left.
        /// </summary>
        public static void StopCamera(string camera, FrameArrivedCallback callback, IntPtr user)
        {
            StopCameraNative?.Invoke(camera, callback, user);
        }

        public static IntPtr OpenVideoFile(string path, string logicalName)
        {
            return OpenVideoFileNative == null ? IntPtr.Zero : OpenVideoFileNative(path, logicalName);
        }

        public static void CloseVideoFile(IntPtr camera)
        {
            CloseVideoFileNative?.Invoke(camera);
        }

        public static double GetPlaybackCameraDuration(IntPtr camera)
        {
            return GetPlaybackCameraDurationNative == null ? 0 : GetPlaybackCameraDurationNative(camera);
        }

        public static double GetPlaybackCameraFPS(IntPtr camera)
        {
            return GetPlaybackCameraFPSNative == null ? 0 : GetPlaybackCameraFPSNative(camera);
        }

        public static void SeekPlaybackCamera(IntPtr camera, double seconds)
        {
            SeekPlaybackCameraNative?.Invoke(camera, seconds);
        }

        /// <summary>
        /// The frame at the file camera's position; an empty frame without the library.
        /// </summary>
        public static DecodedFrame GetPlaybackCurrentFrame(IntPtr camera, int index)
        {
            return GetPlaybackCurrentFrameNative == null ? default : GetPlaybackCurrentFrameNative(camera, index);
        }

        public static void AddPlaybackCameraCallback(IntPtr camera, FrameArrivedCallback callback, IntPtr user)
        {
            AddPlaybackCameraCallbackNative?.Invoke(camera, callback, user);
        }

        public static void RemovePlaybackCameraCallback(IntPtr camera, FrameArrivedCallback callback, IntPtr user)
        {
            RemovePlaybackCameraCallbackNative?.Invoke(camera, callback, user);
        }

        public static void StartPlaybackLoop(int count, IntPtr[] cameras, double fps, double startSeconds)
        {
            StartPlaybackLoopNative?.Invoke(count, cameras, fps, startSeconds);
        }

        public static void PausePlaybackLoop()
        {
            PausePlaybackLoopNative?.Invoke();
        }

        public static void ResumePlaybackLoop()
        {
            ResumePlaybackLoopNative?.Invoke();
        }

        public static void StopPlaybackLoop()
        {
            StopPlaybackLoopNative?.Invoke();
        }

        public static double GetPlaybackPosition()
        {
            return GetPlaybackPositionNative == null ? 0 : GetPlaybackPositionNative();
        }

        public static void SetPlaybackPosition(double seconds)
        {
            SetPlaybackPositionNative?.Invoke(seconds);
        }

        /// <summary>
        /// Readies a writer for the running device; it starts writing at CommitAllRecordings.
        /// </summary>
        public static bool PrepareRecordingToFile(string cameraId, string path)
        {
            return PrepareRecordingToFileNative != null && PrepareRecordingToFileNative(cameraId, path) != 0;
        }

        public static void CommitAllRecordings()
        {
            CommitAllRecordingsNative?.Invoke();
        }

        public static void StopRecordingToFile(string cameraId)
        {
            StopRecordingToFileNative?.Invoke(cameraId);
        }
    }
}
