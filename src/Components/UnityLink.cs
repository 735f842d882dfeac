using System.Numerics;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Media.Media3D;
using Newtonsoft.Json;
using CalvaVo.Utilities;
using CalvaVo.DllImports;

using static CalvaVo.DllImports.UnityPlugin;

namespace CalvaVo.Components
{
    internal class UnityLink : Component, IDataSink
    {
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

        private string _name = "";

        /// <summary>
        /// Bounded to 16 frames. Once full, writes drop the oldest queued frame instead of blocking
        /// the tracking thread.
        /// </summary>
        private Channel<byte[]> _rigChannel = CreateRigChannel();

        // Capacity 16 chosen as a balance between memory use and latency: large enough so short
        // producer/consumer spikes don't drop frames, but small enough to keep data fresh.


        private CancellationTokenSource? _sendCts;
        private Task? _sendTask;
        private readonly object _sendLock = new object();
        /// <summary>
        /// A completed channel cannot be reopened, so this flag tells ResetSendChannel when to swap
        /// in a new one.
        /// </summary>
        private bool _rigChannelClosed;
        private static Channel<byte[]> CreateRigChannel()
        {
            return Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity: 16)
            {
                // Only one reader loop should drain this channel. This avoids duplicate UnityPlugin.SendRig
                // calls when activate/deactivate cycles create/cancel send loops.
                SingleReader = true,
                SingleWriter = false,
                // Keep the newest frames when the sender falls behind.
                FullMode = BoundedChannelFullMode.DropOldest
            });
        }

        private void Initialize()
        {
        }

        // constructor for object initializer
        public UnityLink() : base(new SceneEntity(null))
        {
            Name = "Actor 0";
        }

        public UnityLink(SceneEntity owner) : base(owner) 
        {
            Initialize();
            // Falls back to null when the owner has no Actor, and that null name is also what gets
            // registered with the plugin.
            Name = owner.GetComponent<Actor>()?.Name;
            Owner.AddComponent(this);
        }

        public override void Activate()
        {
            base.Activate();
            AddSubject();
            // Must come before EnsureSendLoop so the new loop reads from an open channel rather
            // than the completed one.
            lock (_sendLock)
            {
                ResetSendChannel();
                EnsureSendLoop();
            }
        }

        public override void Deactivate()
        {
            base.Deactivate();
            RemoveSubject();
            lock (_sendLock)
                StopSendLoop();
        }

        private void ResetSendChannel()
        {
            if (_rigChannelClosed)
            {
                _rigChannel = CreateRigChannel();
                _rigChannelClosed = false;
            }
        }

        private void StopSendLoop()
        {
            _sendCts?.Cancel();
            // Completing the writer wakes a reader blocked in ReadAsync, so the loop exits even
            // without the cancellation.
            _rigChannel.Writer.TryComplete();
            _rigChannelClosed = true;
        }



        public void AddSubject()
        {
            UnityPlugin? unityPlugin = Project.Instance?.GetPlugin(typeof(UnityPlugin)) as UnityPlugin;

            if (unityPlugin != null)
                unityPlugin.AddSubject(Name);
        }

        public void RemoveSubject()
        {
            UnityPlugin? unityPlugin = Project.Instance?.GetPlugin(typeof(UnityPlugin)) as UnityPlugin;

            if (unityPlugin != null)
                unityPlugin.RemoveSubject(Name);
        }

        private void EnsureSendLoop()
        {
            // Only one loop may drain the channel at a time, because the channel is created with
            // SingleReader.
            if (_sendTask != null && !_sendTask.IsCompleted)
            {
                return;
            }

            _sendCts = new CancellationTokenSource();
            // _sendCts.Token is read when the task starts. A later call to EnsureSendLoop replaces
            // the field only after this task has completed.
            _sendTask = Task.Run(() => SendLoopAsync(_sendCts.Token));
        }

        private async Task SendLoopAsync(CancellationToken token)
        {
            // Sends rigs in a dedicated background loop to decouple tracking from Unity processing.
            // This improves throughput and reduces in-frame stalls.
            while (!token.IsCancellationRequested)
            {
                byte[] rig;
                try
                {
                    rig = await _rigChannel.Reader.ReadAsync(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ChannelClosedException)
                {
                    break;
                }
                // The plugin is looked up again for each frame, so a plugin that is missing or
                // removed just drops that frame.
                UnityPlugin? unityPlugin = Project.Instance?.GetPlugin(typeof(UnityPlugin)) as UnityPlugin;

                unityPlugin?.SendRig(ref rig, Name);
            }
        }

        private void EnqueueRig(byte[] rig)
        {
            // A rig arriving after Deactivate is dropped, so a removed subject is not sent again.
            // The lock keeps two callers from each starting a loop or swapping the channel.
            lock (_sendLock)
            {
                if (!IsEnabled)
                    return;
                ResetSendChannel();
                EnsureSendLoop();

                // The result of TryWrite is ignored. With DropOldest it succeeds while the channel
                // is open and only fails if the channel is completed.
                _rigChannel.Writer.TryWrite(rig);
            }
        }

        public void ProcessUnityLink()
        {
            byte[]? rig = Owner.GetComponent<Actor>()?.ikRig;

            if (rig != null)
            {
                // Copy the buffer before handing it to the async send loop. The caller may reuse or replace
                // Actor.ikRig immediately afterward, and queued work must not observe that mutation.
                byte[] rigCopy = new byte[rig.Length];
                Array.Copy(rig, rigCopy, rig.Length);
                EnqueueRig(rigCopy);
            }
        }

        public override void Update()
        {
            base.Update();

        }
        public void OnRig(byte[] rig, double timecode)
        {
            // Empty or null frames are skipped, so they never occupy a queue slot.
            if (rig == null || rig.Length == 0)
            {
                return;
            }

            // Copied before enqueueing so the caller can reuse its buffer while the frame waits in
            // the queue.
            byte[] rigCopy = new byte[rig.Length];
            Array.Copy(rig, rigCopy, rig.Length);
            EnqueueRig(rigCopy);
        }

        public void OnBlendshape(float[] bs, double timecode)
        {
            
        }

        public void OnAudio(float[] audio, TimeSpan time)
        {

        }
    } 
}
