/*
 * Runs a native UnityLink library through the Plugin lifecycle. Load maps the library, resolves
 * its exports into delegates and creates one native instance held in pluginInstance. Configure
 * builds a JSON config from the project's endpoint setting, calls native connect, then activates
 * UnityLink components on persistent scene entities. Rig sends and subject registration go through
 * that instance, each guarded by a pointer check. Teardown through Unload or Dispose disconnects,
 * destroys the instance, then frees the library.
 */
using CalvaVo.Components;
using System;
using System.Runtime.InteropServices;

namespace CalvaVo.DllImports
{
    /// <summary>
    /// pluginInstance and hModule are inherited from Plugin; IntPtr.Zero marks either as absent.
    /// </summary>
    public class UnityPlugin : Plugin, IDisposable
    {
        // Plugin name
        private const string pluginName = "UnityPlugin";

        // Delegate declaration
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateUnityLinkDelegate();
        /// <summary>
        /// Cdecl matches the native exports' convention. The returned pointer from destroy is never
        /// used.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DestroyUnityLinkDelegate(IntPtr processor);
        /// <summary>
        /// LPStr arguments become null-terminated ANSI copies freed after the call returns, so the
        /// native side must copy any string it holds on to.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ConnectUnityLinkDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string config);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DisconnectUnityLinkDelegate(IntPtr streamingInterface);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnityLinkSetUnicastEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnityLinkAddStaticEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnityLinkAddSubjectDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string subject);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnityLinkRemoveStaticEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnityLinkRemoveSubjectDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string subject);
        /// <summary>
        /// A delegate bool return marshals by default as a 4-byte Win32 BOOL, so the export must
        /// return an int-sized value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool IsUnityLinkConnectedDelegate(IntPtr streamingInterface);
        /// <summary>
        /// Only a pointer to the bytes crosses over, which is why the length travels as its own
        /// argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnityLinkSendRigDelegate(IntPtr streamingInterface, byte[] rig, int rigLength, [MarshalAs(UnmanagedType.LPStr)] string subject);

        // Delegate instances
        private UnityPlugin.CreateUnityLinkDelegate CreateUnityLink;
        /// <summary>
        /// Filled only by Load; if any of the eight cannot be resolved, Load throws instead of
        /// leaving it null.
        /// </summary>
        private UnityPlugin.DestroyUnityLinkDelegate DestroyUnityLink;
        private UnityPlugin.ConnectUnityLinkDelegate ConnectUnityLink;
        private UnityPlugin.DisconnectUnityLinkDelegate DisconnectUnityLink;
        private UnityPlugin.UnityLinkAddSubjectDelegate UnityLinkAddSubject;
        private UnityPlugin.UnityLinkRemoveSubjectDelegate UnityLinkRemoveSubject;
        private UnityPlugin.IsUnityLinkConnectedDelegate IsUnityLinkConnected;
        private UnityPlugin.UnityLinkSendRigDelegate UnityLinkSendRig;

        /// <summary>
        /// Lets one thread at a time into the native send; AddSubject and RemoveSubject run outside
        /// it.
        /// </summary>
        private readonly object _sendLock = new object();

        public UnityPlugin() : base()
        {
        }

        /// <summary>
        /// Called only from Configure. It returns true once native connect has been invoked, since
        /// that call has no result; use IsConnected to learn the real link state.
        /// </summary>
        private bool Connect(string config)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "UnityLink instance is not created.");
                return false;
            }

            if (ConnectUnityLink == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "ConnectUnityLink delegate is not set.");
                return false;
            }

            ConnectUnityLink(pluginInstance, config);

            // A missing project skips activation, and entities lacking a UnityLink component are
            // passed over.
            if (Project.Instance?._persistentEntities != null)
                foreach (SceneEntity entity in Project.Instance._persistentEntities)
                    entity.GetComponent<UnityLink>()?.Activate();

            return true;
        }

        /// <summary>
        /// Because Dispose begins here, disposing without an instance logs the not-created error.
        /// </summary>
        public void Disconnect()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "UnityLink instance is not created.");
                return;
            }

            if (DisconnectUnityLink == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "DisconnectUnityLink delegate is not set.");
                return;
            }

            DisconnectUnityLink(pluginInstance);
        }

        /// <summary>
        /// Reads the native state on each call; nothing is cached on the managed side.
        /// </summary>
        public bool IsConnected()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "UnityLink instance is not created.");
                return false;
            }

            if (IsUnityLinkConnected == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "IsUnityLinkConnected delegate is not set.");
                return false;
            }

            return IsUnityLinkConnected(pluginInstance);
        }

        /// <summary>
        /// The array length is the byte count sent, e.g. 128 for a 128-byte rig. A null subject or
        /// missing delegate skips the send without logging, whereas a missing instance logs.
        /// </summary>
        public void SendRig(ref byte[] rig, string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "UnityLink instance is not created.");
                return;
            }

            if (subject != null && UnityLinkSendRig != null)
                lock (_sendLock)
                    UnityLinkSendRig(pluginInstance, rig, rig.Length, subject);
        }

        /// <summary>
        /// A null subject is dropped silently; no lock is taken, so this may overlap a send.
        /// </summary>
        public void AddSubject(string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "UnityLink instance is not created.");
                return;
            }

            if (subject != null && UnityLinkAddSubject != null)
                UnityLinkAddSubject(pluginInstance, subject);
        }

        /// <summary>
        /// Mirrors AddSubject: null subjects do nothing.
        /// </summary>
        public void RemoveSubject(string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "UnityLink instance is not created.");
                return;
            }

            if (subject != null && UnityLinkRemoveSubject != null)
                UnityLinkRemoveSubject(pluginInstance, subject);
        }





        #region IDisposable Support
        /// <summary>
        /// The finalizer is empty, so suppressing it only skips a no-op.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnect is attempted before the disposing check. Destroy must precede FreeLibrary,
        /// since the destroy function is code inside the library being freed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Disconnect();
            if (disposing && pluginInstance != IntPtr.Zero)
            {
                if (DestroyUnityLink != null)
                {
                    DestroyUnityLink(pluginInstance);
                }
                // With the pointer zeroed, later calls fall into the not-created guards and a
                // repeat Dispose does not destroy twice.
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
        /// Returns false if loading fails or create returns no instance; a missing export throws
        /// instead.
        /// </summary>
        public override bool Load()
        {
            hModule = Interop.LoadLibrary(pluginName);

            if (hModule == IntPtr.Zero)
                return false;

            // A null delegate here counts as a missing export in the check below.
            CreateUnityLink = Interop.GetDelegate<CreateUnityLinkDelegate>(hModule, "CreateUnityLink");
            DestroyUnityLink = Interop.GetDelegate<DestroyUnityLinkDelegate>(hModule, "DestroyUnityLink");
            ConnectUnityLink = Interop.GetDelegate<ConnectUnityLinkDelegate>(hModule, "ConnectUnityLink");
            DisconnectUnityLink = Interop.GetDelegate<DisconnectUnityLinkDelegate>(hModule, "DisconnectUnityLink");
            UnityLinkAddSubject = Interop.GetDelegate<UnityLinkAddSubjectDelegate>(hModule, "UnityLinkAddSubject");
            UnityLinkRemoveSubject = Interop.GetDelegate<UnityLinkRemoveSubjectDelegate>(hModule, "UnityLinkRemoveSubject");
            IsUnityLinkConnected = Interop.GetDelegate<IsUnityLinkConnectedDelegate>(hModule, "IsUnityLinkConnected");
            UnityLinkSendRig = Interop.GetDelegate<UnityLinkSendRigDelegate>(hModule, "UnityLinkSendRig");

            // Make sure all delegates are valid
            if (CreateUnityLink == null || DestroyUnityLink == null || IsUnityLinkConnected == null ||
                ConnectUnityLink == null || DisconnectUnityLink == null || UnityLinkAddSubject == null ||
                UnityLinkSendRig == null || UnityLinkRemoveSubject == null)
            {
                // The handle is freed before throwing so a failed lookup does not leak the module.
                Interop.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
                throw new Exception("Failed to find required functions in plugin: " + pluginName);
            }

            // Create the plugin instance
            try
            {
                // Only this call is guarded; an exception from it is logged and turned into false
                // while the library stays loaded.
                pluginInstance = CreateUnityLink();
            }
            catch (Exception ex)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "Failed to create UnityLink instance: " + ex.Message);
                return false;
            }

            // create returning zero also gives false, with nothing logged.
            return pluginInstance != IntPtr.Zero;
        }

        /// <summary>
        /// Same teardown as Dispose but without suppressing finalization.
        /// </summary>
        public override void Unload()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The config parameter is unused; the endpoint is read from project settings each time.
        /// </summary>
        public override bool Configure(string config = null)
        {
            // Any null along the chain makes endpoint null.
            string endpoint = Project.Instance?.settings?.Categories?["Networking"]?["UnityLink"]?.Properties?["EndpointIP"]?.Value?.ToString();

            // Produces a JSON object with a single endpoint field, holding the setting text or
            // null under default Newtonsoft settings.
            string serializedConfig = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                endpoint = endpoint
            });

            return Connect(serializedConfig);
        }

        /// <summary>
        /// Empty body: collection frees nothing native, so Unload or Dispose must be called to
        /// release the instance and library.
        /// </summary>
        ~UnityPlugin()
        {
        }
    }
}
