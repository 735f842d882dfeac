/*
 * Drives a native WarudoLink library under the Plugin lifecycle. Load loads it, binds its exports
 * to delegates and creates one native instance, stored in pluginInstance, that every later call
 * passes back. Configure turns the project's endpoint setting into JSON, calls native connect, and
 * activates the WarudoLink component on persistent scene entities. While connected, callers send
 * rig bytes and register or unregister subjects, each call behind a pointer check. Unload or
 * Dispose disconnects, destroys the instance and unloads the library, in that sequence.
 */
using CalvaVo.Components;
using System;
using System.Runtime.InteropServices;

namespace CalvaVo.DllImports
{
    /// <summary>
    /// pluginInstance and hModule belong to Plugin; a zero value in either means nothing was
    /// created or loaded.
    /// </summary>
    public class WarudoPlugin : Plugin, IDisposable
    {
        // Plugin name
        private const string pluginName = "WarudoPlugin";

        // Delegate declaration
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateWarudoLinkDelegate();
        /// <summary>
        /// Cdecl is required to match how the native exports clean up the stack. Dispose drops the
        /// pointer returned by destroy.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DestroyWarudoLinkDelegate(IntPtr processor);
        /// <summary>
        /// Strings marked LPStr are passed as temporary ANSI null-terminated buffers that are freed
        /// once the call ends, so native code must copy what it keeps.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ConnectWarudoLinkDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string config);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DisconnectWarudoLinkDelegate(IntPtr streamingInterface);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WarudoLinkSetUnicastEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WarudoLinkAddStaticEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WarudoLinkAddSubjectDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string subject);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WarudoLinkRemoveStaticEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WarudoLinkRemoveSubjectDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string subject);
        /// <summary>
        /// The default delegate marshaling for bool is a 4-byte Win32 BOOL, so the native function
        /// must return an int-sized value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool IsWarudoLinkConnectedDelegate(IntPtr streamingInterface);
        /// <summary>
        /// Native code receives just a byte pointer, so the length is supplied alongside it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WarudoLinkSendRigDelegate(IntPtr streamingInterface, byte[] rig, int rigLength, [MarshalAs(UnmanagedType.LPStr)] string subject);

        // Delegate instances
        private WarudoPlugin.CreateWarudoLinkDelegate CreateWarudoLink;
        /// <summary>
        /// Assigned only in Load, which throws if any of these eight cannot be found.
        /// </summary>
        private WarudoPlugin.DestroyWarudoLinkDelegate DestroyWarudoLink;
        private WarudoPlugin.ConnectWarudoLinkDelegate ConnectWarudoLink;
        private WarudoPlugin.DisconnectWarudoLinkDelegate DisconnectWarudoLink;
        private WarudoPlugin.WarudoLinkAddSubjectDelegate WarudoLinkAddSubject;
        private WarudoPlugin.WarudoLinkRemoveSubjectDelegate WarudoLinkRemoveSubject;
        private WarudoPlugin.IsWarudoLinkConnectedDelegate IsWarudoLinkConnected;
        private WarudoPlugin.WarudoLinkSendRigDelegate WarudoLinkSendRig;

        /// <summary>
        /// Keeps concurrent senders out of the native send one at a time; subject calls do not use
        /// it.
        /// </summary>
        private readonly object _sendLock = new object();

        public WarudoPlugin() : base()
        {
        }

        /// <summary>
        /// Only Configure calls this. It returns true as soon as native connect is invoked, because
        /// that call reports nothing; IsConnected gives the actual state.
        /// </summary>
        private bool Connect(string config)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "WarudoLink instance is not created.");
                return false;
            }

            if (ConnectWarudoLink == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "ConnectWarudoLink delegate is not set.");
                return false;
            }

            ConnectWarudoLink(pluginInstance, config);

            // With no project the loop is skipped, and entities lacking a WarudoLink component are
            // ignored.
            if (Project.Instance?._persistentEntities != null)
                foreach (SceneEntity entity in Project.Instance._persistentEntities)
                    entity.GetComponent<WarudoLink>()?.Activate();

            return true;
        }

        /// <summary>
        /// Dispose starts by calling this, so disposing with no instance logs the not-created
        /// error.
        /// </summary>
        public void Disconnect()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "WarudoLink instance is not created.");
                return;
            }

            if (DisconnectWarudoLink == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "DisconnectWarudoLink delegate is not set.");
                return;
            }

            DisconnectWarudoLink(pluginInstance);
        }

        /// <summary>
        /// Asks native code every time; the managed side holds no cached flag.
        /// </summary>
        public bool IsConnected()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "WarudoLink instance is not created.");
                return false;
            }

            if (IsWarudoLinkConnected == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "IsWarudoLinkConnected delegate is not set.");
                return false;
            }

            return IsWarudoLinkConnected(pluginInstance);
        }

        /// <summary>
        /// rig.Length is passed as the byte count, so a 64-byte rig sends 64. A null subject or
        /// unresolved delegate silently skips the send, while a missing instance is logged.
        /// </summary>
        public void SendRig(ref byte[] rig, string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "WarudoLink instance is not created.");
                return;
            }

            if (subject != null && WarudoLinkSendRig != null)
                lock (_sendLock)
                    WarudoLinkSendRig(pluginInstance, rig, rig.Length, subject);
        }

        /// <summary>
        /// Null subjects are ignored without a log, and since no lock is taken this can run during
        /// a send.
        /// </summary>
        public void AddSubject(string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "WarudoLink instance is not created.");
                return;
            }

            if (subject != null && WarudoLinkAddSubject != null)
                WarudoLinkAddSubject(pluginInstance, subject);
        }

        /// <summary>
        /// Behaves like AddSubject: a null subject does nothing.
        /// </summary>
        public void RemoveSubject(string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "WarudoLink instance is not created.");
                return;
            }

            if (subject != null && WarudoLinkRemoveSubject != null)
                WarudoLinkRemoveSubject(pluginInstance, subject);
        }





        #region IDisposable Support
        /// <summary>
        /// SuppressFinalize only skips the empty finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnect runs ahead of the disposing check. The instance is destroyed first because
        /// its destroy function sits in the library that FreeLibrary unloads.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Disconnect();
            if (disposing && pluginInstance != IntPtr.Zero)
            {
                if (DestroyWarudoLink != null)
                {
                    DestroyWarudoLink(pluginInstance);
                }
                // Zeroing routes later calls to the not-created guards and keeps a second Dispose
                // from destroying again.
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
        /// Gives false when the library fails to load or create returns no instance; a missing
        /// export throws.
        /// </summary>
        public override bool Load()
        {
            hModule = Interop.LoadLibrary(pluginName);

            if (hModule == IntPtr.Zero)
                return false;

            // A null delegate here is treated as an absent export by the check that follows.
            CreateWarudoLink = Interop.GetDelegate<CreateWarudoLinkDelegate>(hModule, "CreateWarudoLink");
            DestroyWarudoLink = Interop.GetDelegate<DestroyWarudoLinkDelegate>(hModule, "DestroyWarudoLink");
            ConnectWarudoLink = Interop.GetDelegate<ConnectWarudoLinkDelegate>(hModule, "ConnectWarudoLink");
            DisconnectWarudoLink = Interop.GetDelegate<DisconnectWarudoLinkDelegate>(hModule, "DisconnectWarudoLink");
            WarudoLinkAddSubject = Interop.GetDelegate<WarudoLinkAddSubjectDelegate>(hModule, "WarudoLinkAddSubject");
            WarudoLinkRemoveSubject = Interop.GetDelegate<WarudoLinkRemoveSubjectDelegate>(hModule, "WarudoLinkRemoveSubject");
            IsWarudoLinkConnected = Interop.GetDelegate<IsWarudoLinkConnectedDelegate>(hModule, "IsWarudoLinkConnected");
            WarudoLinkSendRig = Interop.GetDelegate<WarudoLinkSendRigDelegate>(hModule, "WarudoLinkSendRig");

            // Make sure all delegates are valid
            if (CreateWarudoLink == null || DestroyWarudoLink == null || IsWarudoLinkConnected == null ||
                ConnectWarudoLink == null || DisconnectWarudoLink == null || WarudoLinkAddSubject == null ||
                WarudoLinkSendRig == null || WarudoLinkRemoveSubject == null)
            {
                // Frees the handle before throwing, so the failed lookup leaves nothing loaded.
                Interop.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
                throw new Exception("Failed to find required functions in plugin: " + pluginName);
            }

            // Create the plugin instance
            try
            {
                // Only creation is wrapped; an exception is logged and returns false with the
                // library still loaded.
                pluginInstance = CreateWarudoLink();
            }
            catch (Exception ex)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "Failed to create WarudoLink instance: " + ex.Message);
                return false;
            }

            // Zero from create likewise returns false, without a log.
            return pluginInstance != IntPtr.Zero;
        }

        /// <summary>
        /// Same teardown as Dispose, without GC.SuppressFinalize.
        /// </summary>
        public override void Unload()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The config parameter is ignored; the endpoint always comes from project settings.
        /// </summary>
        public override bool Configure(string config = null)
        {
            // A null at any step of the chain leaves endpoint null.
            string endpoint = Project.Instance?.settings?.Categories?["Networking"]?["WarudoLink"]?.Properties?["EndpointIP"]?.Value?.ToString();

            // Serializes to a JSON object with one endpoint field, holding the setting text or
            // null under default Newtonsoft settings.
            string serializedConfig = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                endpoint = endpoint
            });

            return Connect(serializedConfig);
        }

        /// <summary>
        /// The empty finalizer frees nothing native on collection, so Unload or Dispose must be
        /// called to release the instance and library.
        /// </summary>
        ~WarudoPlugin()
        {
        }
    }
}
