/*
 * Wraps a native MobuLink library behind the Plugin lifecycle. Load loads the library, turns its
 * exports into delegates and creates one native instance, whose pointer is kept in pluginInstance.
 * Configure reads the endpoint from project settings, passes it to the native connect call as
 * JSON, and activates the MobuLink component on persistent scene entities. Callers then stream rig
 * bytes and add or remove subjects by name, and each call first checks the instance pointer.
 * Unload or Dispose disconnects, destroys the native instance and frees the library, in that
 * order.
 */
using CalvaVo.Components;
using System;
using System.Runtime.InteropServices;

namespace CalvaVo.DllImports
{
    /// <summary>
    /// pluginInstance and hModule come from Plugin; IntPtr.Zero in either means not created or not
    /// loaded.
    /// </summary>
    public class MobuPlugin : Plugin, IDisposable
    {
        // Plugin name
        private const string pluginName = "MobuPlugin";

        // Delegate declaration
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateMobuLinkDelegate();
        /// <summary>
        /// Every delegate uses Cdecl to match the native exports. Dispose ignores the pointer that
        /// the destroy call returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DestroyMobuLinkDelegate(IntPtr processor);
        /// <summary>
        /// LPStr strings are marshaled as temporary null-terminated ANSI copies that last only for
        /// the call, so native code must copy any text it keeps.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ConnectMobuLinkDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string config);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DisconnectMobuLinkDelegate(IntPtr streamingInterface);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MobuLinkSetUnicastEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MobuLinkAddStaticEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MobuLinkAddSubjectDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string subject);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MobuLinkRemoveStaticEndpointDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MobuLinkRemoveSubjectDelegate(IntPtr streamingInterface, [MarshalAs(UnmanagedType.LPStr)] string subject);
        /// <summary>
        /// Default delegate bool marshaling reads a 4-byte Win32 BOOL, so the native function must
        /// return an int-sized value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool IsMobuLinkConnectedDelegate(IntPtr streamingInterface);
        /// <summary>
        /// The array reaches native code as a bare pointer, so its length is passed separately.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MobuLinkSendRigDelegate(IntPtr streamingInterface, byte[] rig, int rigLength, [MarshalAs(UnmanagedType.LPStr)] string subject);

        // Delegate instances
        private MobuPlugin.CreateMobuLinkDelegate CreateMobuLink;
        /// <summary>
        /// Set only by Load, which throws rather than leave any of these eight null.
        /// </summary>
        private MobuPlugin.DestroyMobuLinkDelegate DestroyMobuLink;
        private MobuPlugin.ConnectMobuLinkDelegate ConnectMobuLink;
        private MobuPlugin.DisconnectMobuLinkDelegate DisconnectMobuLink;
        private MobuPlugin.MobuLinkAddSubjectDelegate MobuLinkAddSubject;
        private MobuPlugin.MobuLinkRemoveSubjectDelegate MobuLinkRemoveSubject;
        private MobuPlugin.IsMobuLinkConnectedDelegate IsMobuLinkConnected;
        private MobuPlugin.MobuLinkSendRigDelegate MobuLinkSendRig;

        /// <summary>
        /// Lets only one thread at a time into the native send for this instance; subject add and
        /// remove do not take it.
        /// </summary>
        private readonly object _sendLock = new object();

        public MobuPlugin() : base()
        {
        }

        /// <summary>
        /// Reached only through Configure. It returns true once the native connect call is made,
        /// because that call returns nothing; IsConnected reports whether a link actually exists.
        /// </summary>
        private bool Connect(string config)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "MobuLink instance is not created.");
                return false;
            }

            if (ConnectMobuLink == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "ConnectMobuLink delegate is not set.");
                return false;
            }

            ConnectMobuLink(pluginInstance, config);

            // Entities without a MobuLink component are skipped, and the loop is skipped when
            // there is no project.
            if (Project.Instance?._persistentEntities != null)
                foreach (SceneEntity entity in Project.Instance._persistentEntities)
                    entity.GetComponent<MobuLink>()?.Activate();

            return true;
        }

        /// <summary>
        /// Dispose calls this first, so disposing a never-created instance logs the not-created
        /// error.
        /// </summary>
        public void Disconnect()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "MobuLink instance is not created.");
                return;
            }

            if (DisconnectMobuLink == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "DisconnectMobuLink delegate is not set.");
                return;
            }

            DisconnectMobuLink(pluginInstance);
        }

        /// <summary>
        /// Queries native state on every call instead of caching it.
        /// </summary>
        public bool IsConnected()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "MobuLink instance is not created.");
                return false;
            }

            if (IsMobuLinkConnected == null)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "IsMobuLinkConnected delegate is not set.");
                return false;
            }

            return IsMobuLinkConnected(pluginInstance);
        }

        /// <summary>
        /// rig.Length goes across as the byte count, so a 512-byte buffer sends 512. A null subject
        /// or unresolved delegate makes this a silent no-op, unlike the missing-instance case,
        /// which logs.
        /// </summary>
        public void SendRig(ref byte[] rig, string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "MobuLink instance is not created.");
                return;
            }

            if (subject != null && MobuLinkSendRig != null)
                lock (_sendLock)
                    MobuLinkSendRig(pluginInstance, rig, rig.Length, subject);
        }

        /// <summary>
        /// Null subjects are ignored without a log, and _sendLock is not taken, so this can run
        /// during a send.
        /// </summary>
        public void AddSubject(string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "MobuLink instance is not created.");
                return;
            }

            if (subject != null && MobuLinkAddSubject != null)
                MobuLinkAddSubject(pluginInstance, subject);
        }

        /// <summary>
        /// Same guards as AddSubject: null subject is a silent no-op.
        /// </summary>
        public void RemoveSubject(string subject)
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "MobuLink instance is not created.");
                return;
            }

            if (subject != null && MobuLinkRemoveSubject != null)
                MobuLinkRemoveSubject(pluginInstance, subject);
        }





        #region IDisposable Support
        /// <summary>
        /// Suppressing finalization costs nothing here because the finalizer is empty.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnect runs before the disposing check. The instance is destroyed before FreeLibrary
        /// because the destroy function lives in that library.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Disconnect();
            if (disposing && pluginInstance != IntPtr.Zero)
            {
                if (DestroyMobuLink != null)
                {
                    DestroyMobuLink(pluginInstance);
                }
                // Zeroing sends later calls to the not-created guards and makes a second Dispose
                // skip destruction.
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
        /// Returns false if the library will not load or create yields no instance, but throws if
        /// any of the eight exports is missing.
        /// </summary>
        public override bool Load()
        {
            hModule = Interop.LoadLibrary(pluginName);

            if (hModule == IntPtr.Zero)
                return false;

            // A null result is treated as a missing export by the check below.
            CreateMobuLink = Interop.GetDelegate<CreateMobuLinkDelegate>(hModule, "CreateMobuLink");
            DestroyMobuLink = Interop.GetDelegate<DestroyMobuLinkDelegate>(hModule, "DestroyMobuLink");
            ConnectMobuLink = Interop.GetDelegate<ConnectMobuLinkDelegate>(hModule, "ConnectMobuLink");
            DisconnectMobuLink = Interop.GetDelegate<DisconnectMobuLinkDelegate>(hModule, "DisconnectMobuLink");
            MobuLinkAddSubject = Interop.GetDelegate<MobuLinkAddSubjectDelegate>(hModule, "MobuLinkAddSubject");
            MobuLinkRemoveSubject = Interop.GetDelegate<MobuLinkRemoveSubjectDelegate>(hModule, "MobuLinkRemoveSubject");
            IsMobuLinkConnected = Interop.GetDelegate<IsMobuLinkConnectedDelegate>(hModule, "IsMobuLinkConnected");
            MobuLinkSendRig = Interop.GetDelegate<MobuLinkSendRigDelegate>(hModule, "MobuLinkSendRig");

            // Make sure all delegates are valid
            if (CreateMobuLink == null || DestroyMobuLink == null || IsMobuLinkConnected == null ||
                ConnectMobuLink == null || DisconnectMobuLink == null || MobuLinkAddSubject == null ||
                MobuLinkSendRig == null || MobuLinkRemoveSubject == null)
            {
                // The module is released before throwing, so a failed lookup leaves no handle
                // behind.
                Interop.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
                throw new Exception("Failed to find required functions in plugin: " + pluginName);
            }

            // Create the plugin instance
            try
            {
                // Only creation sits inside the try; an exception here is logged and becomes false
                // with the library still loaded.
                pluginInstance = CreateMobuLink();
            }
            catch (Exception ex)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "Failed to create MobuLink instance: " + ex.Message);
                return false;
            }

            // A zero pointer from create also yields false, without a log.
            return pluginInstance != IntPtr.Zero;
        }

        /// <summary>
        /// Same teardown as Dispose, minus GC.SuppressFinalize.
        /// </summary>
        public override void Unload()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The config argument is ignored; the endpoint always comes from project settings.
        /// </summary>
        public override bool Configure(string config = null)
        {
            // A null anywhere along this chain leaves endpoint null.
            string endpoint = Project.Instance?.settings?.Categories?["Networking"]?["MobuLink"]?.Properties?["EndpointIP"]?.Value?.ToString();

            // Yields a one-field JSON object whose endpoint holds the setting's text, or null
            // under default Newtonsoft settings when none was found.
            string serializedConfig = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                endpoint = endpoint
            });

            return Connect(serializedConfig);
        }

        /// <summary>
        /// Empty, so garbage collection releases nothing native; Unload or Dispose must be called.
        /// </summary>
        ~MobuPlugin()
        {
        }
    }
}
