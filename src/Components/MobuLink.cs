/*
 * Forwards an actor's IK rig bytes to a plugin under a subject name. OnRig and ProcessMobuLink
 * copy each rig and write it to a bounded channel of 16 that drops its oldest item when full. One
 * background loop drains that channel and calls SendRig with the current Name. Activate registers
 * the subject and starts the loop; Deactivate removes the subject, cancels the loop and completes
 * the channel, which is replaced on the next enqueue or activation.
 */
using Newtonsoft.Json;
using CalvaVo.DllImports;
using CalvaVo.Utilities;
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading;

namespace CalvaVo.Components
{
    internal class MobuLink : Component, IDataSink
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

        private CancellationTokenSource _sendCts;
        private Task _sendTask;
        private readonly object _sendLock = new object();
        /// <summary>
        /// The flag below records when this channel has been completed and must be replaced before
        /// the next write.
        /// </summary>
        private Channel<byte[]> _rigChannel = CreateRigChannel();
        private bool _rigChannelClosed;

        private static Channel<byte[]> CreateRigChannel()
        {
            // In DropOldest mode writers never wait; when sending falls behind, older rigs are
            // discarded in favour of the newest.
            return Channel.CreateBounded<byte[]>(
                new BoundedChannelOptions(16)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    FullMode = BoundedChannelFullMode.DropOldest
                });
        }

        private void Initialize()
        {
        }

        /// <summary>
        /// Gives the component its own new SceneEntity and a default name.
        /// </summary>
        public MobuLink() : base(new SceneEntity()) 
        {
            Name = "Actor 0";
        }

        public MobuLink(SceneEntity owner) : base(owner)
        {
            Initialize();
            // Null when the owner has no Actor.
            Name = owner.GetComponent<Actor>()?.Name;
            Owner.AddComponent(this);
        }

        public void AddSubject()
        {
            MobuPlugin mobuPlugin = Project.Instance?.GetPlugin(typeof(MobuPlugin)) as MobuPlugin;
            // Nothing happens when there is no project or no MobuPlugin.
            mobuPlugin?.AddSubject(this.Name);
        }

        public void RemoveSubject()
        {
            MobuPlugin mobuPlugin = Project.Instance?.GetPlugin(typeof(MobuPlugin)) as MobuPlugin;
            mobuPlugin?.RemoveSubject(this.Name);
        }

        public override void Activate()
        {
            base.Activate();
            AddSubject();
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
            // A completed channel rejects writes, so a new one is created.
            if (_rigChannelClosed)
            {
                _rigChannel = CreateRigChannel();
                _rigChannelClosed = false;
            }
        }

        private void StopSendLoop()
        {
            // Cancelling ends a pending read, and completing makes later reads throw
            // ChannelClosedException; both end the loop.
            _sendCts?.Cancel();
            _rigChannel.Writer.TryComplete();
            _rigChannelClosed = true;
        }

        private void EnsureSendLoop()
        {
            // A new loop starts only when none exists or the previous one has completed.
            if (_sendTask != null && !_sendTask.IsCompleted)
                return;

            _sendCts = new CancellationTokenSource();
            _sendTask = Task.Run(() => SendLoopAsync(_sendCts.Token));
        }

        private async Task SendLoopAsync(CancellationToken token)
        {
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

                // The plugin is looked up per rig, and rigs are dropped while none is loaded; Name
                // is read at send time, not enqueue time.
                if (Project.Instance?.GetPlugin(typeof(MobuPlugin)) is MobuPlugin plugin)
                {
                    plugin.SendRig(ref rig, Name);
                }
            }
        }

        private void EnqueueRig(byte[] rig)
        {
            // Rigs arriving after Deactivate are dropped, so a removed subject is not sent again.
            lock (_sendLock)
            {
                // Shares the lock with Activate and Deactivate, so a write cannot slip in while
                // the channel is being completed.
                if (!IsEnabled)
                    return;
                ResetSendChannel();
                EnsureSendLoop();
                _rigChannel.Writer.TryWrite(rig);
            }
        }

        public void ProcessMobuLink()
        {            
            byte[] ikRig = Owner.GetComponent<Actor>()?.ikRig;
            if (ikRig != null)
            {
                // Copied so the queued frame does not change if the actor's array is changed
                // later.
                byte[] rigCopy = new byte[ikRig.Length];
                Array.Copy(ikRig, rigCopy, ikRig.Length);
                EnqueueRig(rigCopy);
            }
        }

        public override void Update()
        {
            // No rig is sent from here; rigs arrive through OnRig or ProcessMobuLink.
            base.Update();
        }

        public void OnRig(byte[] rig, double timecode)
        {
            // Null or empty rigs are dropped.
            if (rig == null || rig.Length == 0)
                return;

            // Copied so the queued rig is unaffected if the caller reuses its array.
            byte[] rigCopy = new byte[rig.Length];
            Array.Copy(rig, rigCopy, rig.Length);
            EnqueueRig(rigCopy);
        }

        public void OnBlendshape(float[] bs, double timecode) { }
        public void OnAudio(float[] audio, TimeSpan time) { }
    }
}
