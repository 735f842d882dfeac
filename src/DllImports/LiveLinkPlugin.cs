using CalvaVo.Components;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Native exports bound here (cdecl; strings are ANSI, bool results are 4-byte ints):
//   void*   CreateLiveLink(void);
//   void*   DestroyLiveLink(void* link);
//   void    ConnectLiveLink(void* link, const char* config);            // {"endpoint":"ip:port"} (unicast)
//   void    DisconnectLiveLink(void* link);
//   int32_t IsLiveLinkConnected(void* link);
//   void    LiveLinkSetUnicastEndpoint(void* link, const char* endpoint);    // "ip:port"
//   void    LiveLinkAddStaticEndpoint(void* link, const char* endpoint);     // "ip:port"
//   void    LiveLinkRemoveStaticEndpoint(void* link, const char* endpoint);  // "ip:port"
//   void    LiveLinkAddSubject(void* link, const char* subject);
//   void    LiveLinkRemoveSubject(void* link, const char* subject);
//   void    LiveLinkSendSkeleton(void* link, const Skeleton* skeleton, const char* subject);

namespace CalvaVo.DllImports
{
    /// <summary>
    /// Wraps the native LiveLinkPlugin library: Load binds its exports and creates one native
    /// instance, Configure connects it with the saved LiveLink settings, and Unload or Dispose
    /// disconnects, destroys the instance and frees the library in that order.
    /// </summary>
    public class LiveLinkPlugin : Plugin, IDisposable
    {
        // Plugin name
        private const string pluginName = "LiveLinkPlugin";

        // Delegate declaration
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateLiveLinkDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DestroyLiveLinkDelegate(IntPtr processor);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ConnectLiveLinkDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string config);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DisconnectLiveLinkDelegate(IntPtr streamingInterface);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LiveLinkSetUnicastEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LiveLinkAddStaticEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LiveLinkAddSubjectDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string subject);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LiveLinkRemoveStaticEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LiveLinkRemoveSubjectDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string subject);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool IsLiveLinkConnectedDelegate(IntPtr streamingInterface);
        /// <summary>
        /// The skeleton is copied into native memory for the call only; the native side reads it
        /// and does not keep the pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LiveLinkSendSkeletonDelegate(IntPtr streamingInterface, [In] ref Skeleton skeleton, [MarshalAs(UnmanagedType.LPStr)] string subject);

        // Delegate instances
        private LiveLinkPlugin.CreateLiveLinkDelegate CreateLiveLink;
        private LiveLinkPlugin.DestroyLiveLinkDelegate DestroyLiveLink;
        private LiveLinkPlugin.ConnectLiveLinkDelegate ConnectLiveLink;
        private LiveLinkPlugin.DisconnectLiveLinkDelegate DisconnectLiveLink;
        private LiveLinkPlugin.LiveLinkSetUnicastEndpointDelegate LiveLinkSetUnicastEndpoint;
        private LiveLinkPlugin.LiveLinkAddStaticEndpointDelegate LiveLinkAddStaticEndpoint;
        private LiveLinkPlugin.LiveLinkRemoveStaticEndpointDelegate LiveLinkRemoveStaticEndpoint;
        private LiveLinkPlugin.LiveLinkAddSubjectDelegate LiveLinkAddSubject;
        private LiveLinkPlugin.LiveLinkRemoveSubjectDelegate LiveLinkRemoveSubject;
        private LiveLinkPlugin.IsLiveLinkConnectedDelegate IsLiveLinkConnected;
        private LiveLinkPlugin.LiveLinkSendSkeletonDelegate LiveLinkSendSkeleton;

        /// <summary>
        /// Serializes calls to LiveLinkSendSkeleton so only one frame at a time enters the native
        /// send for this instance. Subject and endpoint calls do not take this lock.
        /// </summary>
        private readonly object _sendLock = new object();

        public LiveLinkPlugin() : base()
        {
        }

        /// <summary>
        /// Returns true once the native connect call returns. It does not check IsConnected, so
        /// true means the request was made, not that a link is up.
        /// </summary>
        private bool Connect(string config)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return false;
            }

            if (ConnectLiveLink == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "ConnectLiveLink delegate is not set.");
                return false;
            }

            ConnectLiveLink(pluginInstance, config);
            return true;
        }

        public void Disconnect()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return;
            }

            if (DisconnectLiveLink == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "DisconnectLiveLink delegate is not set.");
                return;
            }

            DisconnectLiveLink(pluginInstance);
        }

        public bool IsConnected()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return false;
            }

            if (IsLiveLinkConnected == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "IsLiveLinkConnected delegate is not set.");
                return false;
            }

            return IsLiveLinkConnected(pluginInstance);
        }

        /// <summary>
        /// A null subject drops the frame without logging.
        /// </summary>
        public void SendSkeleton(ref Skeleton skeleton, string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return;
            }

            if (subject != null && LiveLinkSendSkeleton != null)
                lock (_sendLock)
                    LiveLinkSendSkeleton(pluginInstance, ref skeleton, subject);
        }

        public void AddSubject(string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return;
            }

            // A null subject is ignored without logging, unlike a missing instance.
            if (subject != null && LiveLinkAddSubject != null)
                LiveLinkAddSubject(pluginInstance, subject);
        }

        public void RemoveSubject(string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return;
            }

            if (subject != null && LiveLinkRemoveSubject != null)
                LiveLinkRemoveSubject(pluginInstance, subject);
        }

        public void SetUnicastEndpoint(string endpoint)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return;
            }

            if (endpoint != null && LiveLinkSetUnicastEndpoint != null)
                LiveLinkSetUnicastEndpoint(pluginInstance, endpoint);
        }

        public void AddStaticEndpoint(string endpoint)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return;
            }

            if (endpoint != null && LiveLinkAddStaticEndpoint != null)
                LiveLinkAddStaticEndpoint(pluginInstance, endpoint);
        }

        public void RemoveStaticEndpoint(string endpoint)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "LiveLink instance is not created.");
                return;
            }

            if (endpoint != null && LiveLinkRemoveStaticEndpoint != null)
                LiveLinkRemoveStaticEndpoint(pluginInstance, endpoint);
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Teardown order matters: disconnect, destroy the native instance, then free the library.
        /// The delegates point into the loaded module, so freeing it first would leave them
        /// pointing at unloaded code.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Disconnect();
            if (disposing && pluginInstance != IntPtr.Zero)
            {
                if (DestroyLiveLink != null)
                {
                    DestroyLiveLink(pluginInstance);
                }
                // Cleared even when DestroyLiveLink is unset, so a second Dispose skips the
                // native teardown.
                pluginInstance = IntPtr.Zero;
            }

            // Freed even when no instance was made, since Load keeps the library loaded then.
            if (disposing && hModule != IntPtr.Zero)
            {
                Interop.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
            }
        }
        #endregion

        /// <summary>
        /// A missing library returns false, a library lacking any required export throws, and a
        /// failed or null instance creation returns false.
        /// </summary>
        public override bool Load()
        {
            hModule = Interop.LoadLibrary(pluginName);

            if (hModule == IntPtr.Zero)
                return false;

            CreateLiveLink = Interop.GetDelegate<CreateLiveLinkDelegate>(hModule, "CreateLiveLink");
            DestroyLiveLink = Interop.GetDelegate<DestroyLiveLinkDelegate>(hModule, "DestroyLiveLink");
            ConnectLiveLink = Interop.GetDelegate<ConnectLiveLinkDelegate>(hModule, "ConnectLiveLink");
            DisconnectLiveLink = Interop.GetDelegate<DisconnectLiveLinkDelegate>(hModule, "DisconnectLiveLink");
            LiveLinkSetUnicastEndpoint = Interop.GetDelegate<LiveLinkSetUnicastEndpointDelegate>(hModule, "LiveLinkSetUnicastEndpoint");
            LiveLinkAddStaticEndpoint = Interop.GetDelegate<LiveLinkAddStaticEndpointDelegate>(hModule, "LiveLinkAddStaticEndpoint");
            LiveLinkRemoveStaticEndpoint = Interop.GetDelegate<LiveLinkRemoveStaticEndpointDelegate>(hModule, "LiveLinkRemoveStaticEndpoint");
            LiveLinkAddSubject = Interop.GetDelegate<LiveLinkAddSubjectDelegate>(hModule, "LiveLinkAddSubject");
            LiveLinkRemoveSubject = Interop.GetDelegate<LiveLinkRemoveSubjectDelegate>(hModule, "LiveLinkRemoveSubject");
            IsLiveLinkConnected = Interop.GetDelegate<IsLiveLinkConnectedDelegate>(hModule, "IsLiveLinkConnected");
            LiveLinkSendSkeleton = Interop.GetDelegate<LiveLinkSendSkeletonDelegate>(hModule, "LiveLinkSendSkeleton");

            // Make sure all delegates are valid
            if (CreateLiveLink == null || DestroyLiveLink == null || IsLiveLinkConnected == null ||
                ConnectLiveLink == null || DisconnectLiveLink == null || LiveLinkAddSubject == null ||
                LiveLinkSendSkeleton == null || LiveLinkRemoveSubject == null ||
                LiveLinkSetUnicastEndpoint == null || LiveLinkAddStaticEndpoint == null ||
                LiveLinkRemoveStaticEndpoint == null)
            {
                // The module is freed before throwing so a rejected library is not left loaded.
                // pluginInstance stays zero in this case.
                Interop.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
                throw new Exception("Failed to find required functions in plugin: " + pluginName);
            }

            // Create the plugin instance
            try
            {
                pluginInstance = CreateLiveLink();
            }
            catch (Exception ex)
            {
                // On this path the library stays loaded and hModule keeps its handle, so Unload
                // can still release it.
                Utilities.Logger.Log(Utilities.MessageType.Error, "Failed to create LiveLink instance: " + ex.Message);
                return false;
            }

            return pluginInstance != IntPtr.Zero;
        }

        public override void Unload()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Connects from the unicast endpoint of the project settings, registers every saved
        /// static endpoint, then activates the LiveLink components so their subjects are added.
        /// </summary>
        public override bool Configure(string config = null)
        {
            // A null anywhere in this settings chain yields null, and Connect then receives
            // {"endpoint":null}.
            Setting liveLinkSettings = Project.Instance?.settings?.Categories?["LiveLink"]?["LiveLink"];
            string endpoint = liveLinkSettings?.Properties?["UnicastEndpoint"]?.Value?.ToString();

            string serializedConfig = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                endpoint = endpoint
            });

            if (!Connect(serializedConfig))
                return false;

            // The list setting keeps its entries in Options; Value is only a copy of them.
            List<string> staticEndpoints = liveLinkSettings?.Properties?["StaticEndpoints"]?.Options;
            if (staticEndpoints != null)
                foreach (string staticEndpoint in staticEndpoints)
                    AddStaticEndpoint(staticEndpoint);

            // Entities without a LiveLink component are skipped, and a missing project or entity
            // list skips activation altogether.
            if (Project.Instance?._persistentEntities != null)
                foreach (SceneEntity entity in Project.Instance._persistentEntities)
                    entity.GetComponent<LiveLink>()?.Activate();

            return true;
        }

        ~LiveLinkPlugin()
        {
        }
    }
}
