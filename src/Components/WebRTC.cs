using Newtonsoft.Json;
using CalvaVo.DllImports;
using CalvaVo.Utilities;
using System;
using System.Runtime.InteropServices;

namespace CalvaVo.Components
{
    /// <summary>
    /// Streams rig, blend shapes and audio of its actor over its own native WebRTC stream. The
    /// stream is created and connected by AddSubject and torn down by RemoveSubject; the native
    /// side reports the handle a peer connects with through the data callback.
    /// </summary>
    internal class WebRTC : Component, IDataSink
    {
        private string _name = "";

        [JsonProperty]
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        private string _handle = "";

        public string Handle
        {
            get => _handle;
            private set
            {
                if (_handle != value)
                {
                    _handle = value;
                    OnPropertyChanged(nameof(Handle));
                }
            }
        }

        private IntPtr _streamInterface = IntPtr.Zero;
        /// <summary>
        /// The plugin whose library made the stream; only it can destroy the stream.
        /// </summary>
        private WebRTCPlugin _streamPlugin;
        /// <summary>
        /// Kept in a field so the delegate handed to SetWebRTCDataCallback is not collected while
        /// the native stream may still call it.
        /// </summary>
        private WebRTCPlugin.WebRTCDataCallback _dataCallback;

        public WebRTC() : base(new SceneEntity())
        {
            Name = "Actor 0";
        }

        public WebRTC(SceneEntity owner) : base(owner)
        {
            Name = owner.GetComponent<Actor>()?.Name;
            Owner.AddComponent(this);
        }

        /// <summary>
        /// Creates and connects this component's stream. Does nothing while a stream exists or
        /// while the plugin is not loaded.
        /// </summary>
        public void AddSubject()
        {
            WebRTCPlugin webRTCPlugin = Project.Instance?.GetPlugin(typeof(WebRTCPlugin)) as WebRTCPlugin;
            if (webRTCPlugin == null || webRTCPlugin.hModule == IntPtr.Zero || _streamInterface != IntPtr.Zero)
                return;

            IntPtr streamInterface = webRTCPlugin.CreateWebRTC();
            if (streamInterface == IntPtr.Zero)
            {
                Logger.Log(MessageType.Error, "Failed to create WebRTC instance.");
                return;
            }

            _dataCallback = OnData;
            webRTCPlugin.SetWebRTCDataCallback(streamInterface, _dataCallback);
            webRTCPlugin.ConnectWebRTC(streamInterface, JsonConvert.SerializeObject(new
            {
                subject = Name
            }));
            _streamPlugin = webRTCPlugin;
            _streamInterface = streamInterface;
        }

        /// <summary>
        /// Disconnects and destroys this component's stream through the plugin that created it.
        /// The fields are cleared first so later sends skip the stream, and the destroy waits for
        /// a rig, morph or audio send already inside the plugin's send lock.
        /// </summary>
        public void RemoveSubject()
        {
            WebRTCPlugin webRTCPlugin = _streamPlugin;
            IntPtr streamInterface = _streamInterface;
            if (webRTCPlugin == null || streamInterface == IntPtr.Zero)
                return;
            _streamInterface = IntPtr.Zero;
            _streamPlugin = null;
            Handle = "";

            lock (webRTCPlugin._sendLock)
            {
                webRTCPlugin.DisconnectWebRTC(streamInterface);
                webRTCPlugin.DestroyWebRTC(streamInterface);
            }
        }

        private void OnData(IntPtr data, int size)
        {
            Handle = Marshal.PtrToStringUTF8(data, size);
        }

        public override void Activate()
        {
            base.Activate();
            AddSubject();
        }

        public override void Deactivate()
        {
            base.Deactivate();
            RemoveSubject();
        }

        public void OnRig(byte[] rig, double timecode)
        {
            if (rig == null || rig.Length == 0)
                return;

            _streamPlugin?.SendRig(_streamInterface, rig, rig.Length, Name);
        }

        public void OnBlendshape(float[] bs, double timecode)
        {
            if (bs == null || bs.Length == 0)
                return;

            _streamPlugin?.SendMorphs(_streamInterface, bs, bs.Length, Name);
        }

        /// <summary>
        /// The mixer delivers 48 kHz stereo float samples; they are sent as 16-bit PCM bytes.
        /// </summary>
        public void OnAudio(float[] audio, TimeSpan time)
        {
            if (audio == null || audio.Length == 0)
                return;

            WebRTCPlugin webRTCPlugin = _streamPlugin;
            if (webRTCPlugin == null)
                return;

            byte[] pcm = MemoryMarshal.AsBytes(audio.ToShort().AsSpan()).ToArray();
            webRTCPlugin.SendAudio(_streamInterface, pcm, pcm.Length, 48000, 2, Name);
        }
    }
}
