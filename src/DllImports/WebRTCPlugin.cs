/*
 * Loads the native WebRTC streaming library, binds its exported functions to delegates and wraps
 * the send calls. Load looks up every export and throws when a required one is missing. It then
 * checks that the library works by creating one instance and destroying it at once. Configure and
 * Dispose walk the project's persistent entities so each WebRTC component activates or removes its
 * stream, and Dispose then frees the library handle.
 */
using CalvaVo.Components;
using CalvaVo.Utilities;
using System;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace CalvaVo.DllImports
{
    public class WebRTCPlugin : Plugin, IDisposable
    {
        public const string pluginName = "WebRTCPlugin";

        /// <summary>
        /// Cdecl is declared only on this callback type; the other delegates use the platform's
        /// default calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void WebRTCDataCallback(IntPtr data, int size);
        public delegate IntPtr CreateWebRTCDelegate();
        public delegate IntPtr DestroyWebRTCDelegate(IntPtr processor);
        public CreateWebRTCDelegate CreateWebRTC = null;
        public DestroyWebRTCDelegate DestroyWebRTC = null;
        /// <summary>
        /// LPStr marshals the config as a null-terminated ANSI string, as with the subject
        /// parameters below.
        /// </summary>
        public delegate void ConnectWebRTCDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string config);
        public ConnectWebRTCDelegate ConnectWebRTC = null;
        public delegate void DisconnectWebRTCDelegate(IntPtr streamingInterface);
        public DisconnectWebRTCDelegate DisconnectWebRTC = null;
        /// <summary>
        /// The bool return uses default interop marshaling, a four-byte Win32 BOOL.
        /// </summary>
        public delegate bool IsWebRTCConnectedDelegate(IntPtr streamingInterface);
        public IsWebRTCConnectedDelegate IsWebRTCConnected = null;
        /// <summary>
        /// rigLength is passed apart from the array, so callers must keep it within rig.Length; the
        /// same holds for the morph and audio lengths.
        /// </summary>
        public delegate void WebRTCSendRigDelegate(IntPtr streamingInterface, byte[] rig, int rigLength, [MarshalAs(UnmanagedType.LPStr)] string subject);
        public WebRTCSendRigDelegate WebRTCSendRig = null;
        public delegate void WebRTCSendMorphsDelegate(IntPtr streamingInterface, float[] morphs, int morphsLength, [MarshalAs(UnmanagedType.LPStr)] string subject);
        public WebRTCSendMorphsDelegate WebRTCSendMorphs = null;
        public delegate void WebRTCSendAudioDelegate(IntPtr streamingInterface, byte[] sample, int size, int sample_rate, int channels, [MarshalAs(UnmanagedType.LPStr)] string subject);
        public WebRTCSendAudioDelegate WebRTCSendAudio = null;
        public delegate void SetWebRTCDataCallbackDelegate(IntPtr streamingInterface, WebRTCDataCallback callback);
        public SetWebRTCDataCallbackDelegate SetWebRTCDataCallback = null;
        /// <summary>
        /// Rig, morph and audio sends share this lock, so two threads never run native send calls
        /// on the same plugin object at once.
        /// </summary>
        public readonly object _sendLock = new object();
        public void SendRig(IntPtr streamingInterface, byte[] rig, int rigLength, string subject)
        {
            // A zero stream pointer or an unbound export turns each send into a silent no-op.
            if (streamingInterface == IntPtr.Zero) return;
            if (WebRTCSendRig == null) return;
            lock (_sendLock)
            {
                WebRTCSendRig(streamingInterface, rig, rigLength, subject);
            }
        }

        public void SendMorphs(IntPtr streamingInterface, float[] morphs, int morphsLength, string subject)
        {
            if (streamingInterface == IntPtr.Zero) return;
            if (WebRTCSendMorphs == null) return;
            lock (_sendLock)
            {
                WebRTCSendMorphs(streamingInterface, morphs, morphsLength, subject);
            }
        }

        public void SendAudio(IntPtr streamingInterface, byte[] sample, int size, int sample_rate, int channels, string subject)
        {
            if (streamingInterface == IntPtr.Zero) return;
            // WebRTCSendAudio is not among the exports Load requires, so this check is what keeps
            // audio optional.
            if (WebRTCSendAudio == null) return;
            lock (_sendLock)
            {
                WebRTCSendAudio(streamingInterface, sample, size, sample_rate, channels, subject);
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The WebRTC components' streams were made by this library, so they are
                // disconnected and destroyed before it is freed.
                if (Project.Instance?._persistentEntities != null)
                    foreach (SceneEntity entity in Project.Instance._persistentEntities)
                        entity.GetComponent<WebRTC>()?.RemoveSubject();

                // The handle is zeroed after freeing, so a second Dispose or Unload skips
                // FreeLibrary.
                if (hModule != IntPtr.Zero)
                {
                    Interop.FreeLibrary(hModule);
                    hModule = IntPtr.Zero;
                }
            }
        }

        public override bool Load()
        {
            hModule = Interop.LoadLibrary(pluginName);
            if (hModule != IntPtr.Zero)
            {
                CreateWebRTC = Interop.GetDelegate<CreateWebRTCDelegate>(hModule, "CreateWebRTC");
                DestroyWebRTC = Interop.GetDelegate<DestroyWebRTCDelegate>(hModule, "DestroyWebRTC");
                ConnectWebRTC = Interop.GetDelegate<ConnectWebRTCDelegate>(hModule, "ConnectWebRTC");
                DisconnectWebRTC = Interop.GetDelegate<DisconnectWebRTCDelegate>(hModule, "DisconnectWebRTC");
                IsWebRTCConnected = Interop.GetDelegate<IsWebRTCConnectedDelegate>(hModule, "IsWebRTCConnected");
                WebRTCSendRig = Interop.GetDelegate<WebRTCSendRigDelegate>(hModule, "WebRTCSendRig");
                WebRTCSendMorphs = Interop.GetDelegate<WebRTCSendMorphsDelegate>(hModule, "WebRTCSendMorphs");
                WebRTCSendAudio = Interop.GetDelegate<WebRTCSendAudioDelegate>(hModule, "WebRTCSendAudio");
                SetWebRTCDataCallback = Interop.GetDelegate<SetWebRTCDataCallbackDelegate>(hModule, "SetWebRTCDataCallback");

                // Every export except WebRTCSendAudio must be present; if one is missing, the
                // library is freed and an exception is thrown rather than false being returned.
                if (CreateWebRTC == null || DestroyWebRTC == null ||
                    IsWebRTCConnected == null || ConnectWebRTC == null || DisconnectWebRTC == null ||
                    WebRTCSendRig == null || WebRTCSendMorphs == null ||
                    SetWebRTCDataCallback == null)
                {
                    Interop.FreeLibrary(hModule);
                    hModule = IntPtr.Zero;
                    throw new Exception("Failed to find required functions in plugin: " + pluginName);
                }
                try
                {
                    // If creation throws, the error is logged and Load returns false.
                    pluginInstance = CreateWebRTC();
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageType.Error, "Failed to create WebRTC instance: " + ex.Message);
                    return false;
                }

                // Success means CreateWebRTC returned a non-zero handle; that instance is
                // destroyed at once, so no instance made here outlives Load.
                bool LoadSuccess = (pluginInstance != IntPtr.Zero);
                if (LoadSuccess)//plugin loaded ok, dispose of the instance we just created
                {
                    DestroyWebRTC(pluginInstance);
                }

                return LoadSuccess;
            }

            return false;
        }

        public override void Unload()
        {
            Dispose(true);
        }
        public override bool Configure(string config = null)
        {
            pluginInstance = nint.MaxValue;

            // WebRTC components added while the plugin was off create their streams now.
            if (Project.Instance?._persistentEntities != null)
                foreach (SceneEntity entity in Project.Instance._persistentEntities)
                    entity.GetComponent<WebRTC>()?.Activate();

            // Always returns true.
            return true;
        }

        /// <summary>
        /// Empty, so the native library is freed only through Dispose or Unload.
        /// </summary>
        ~WebRTCPlugin()
        {
        }
    }
}
