/*
 * Retargets an actor's IK rig onto a reference skeleton and streams the result to a plugin under a
 * subject name. Initialize reads an embedded JSON resource into manny and fills mapping, which
 * links each IKRigBoneMapping value to a bone id. Both are passed to the actor's
 * IkRigProcessor.Retarget on every Update or OnRig call. Each result goes into a bounded channel
 * of 16, which drops its oldest item when full, and is drained by one background loop that calls
 * SendSkeleton. Activate registers the subject and starts the loop. Deactivate removes the
 * subject, cancels the loop and completes the channel, which is recreated on the next enqueue or
 * activation.
 */
using Newtonsoft.Json;
using CalvaVo.DllImports;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using static CalvaVo.DllImports.LiveLinkPlugin;

namespace CalvaVo.Components
{
    /// <summary>
    /// The same JSON text is read twice, once in this shape and once as SkeletonLinkData, and each
    /// shape takes only its own key.
    /// </summary>
    public class SkeletonData
    {
        public List<BoneData> Skeleton { get; set; } = [];
    }

    public class BoneData
    {
        /// <summary>
        /// The id is the bone's slot in the bones array, and parent is copied into parentIndex.
        /// </summary>
        public int id { get; set; }
        public string name { get; set; } = string.Empty;
        public int parent { get; set; }
        public PositionData position { get; set; } = new();
        public RotationData rotation { get; set; } = new();
        public ScaleData scale { get; set; } = new();
    }

    public class PositionData
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }

    public class RotationData
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
        public float w { get; set; }
    }

    public class ScaleData
    {
        /// <summary>
        /// Defaults to 1 so a bone without scale data keeps unit scale.
        /// </summary>
        public float x { get; set; } = 1f;
        public float y { get; set; } = 1f;
        public float z { get; set; } = 1f;
    }

    public class SkeletonLinkData
    {
        public List<Link> SkeletonLink { get; set; } = [];
    }

    public class Link
    {
        /// <summary>
        /// Label is compared with an IKRigBoneMapping name; data holds the name of the bone it maps
        /// to.
        /// </summary>
        public string Label { get; set; } = string.Empty;
        public string data { get; set; } = string.Empty;
    }


    internal class LiveLink : Component, IDataSink
    {
        /// <summary>
        /// Wraps the skeleton value together with the subject name read at enqueue time, so a later
        /// rename does not affect frames already queued.
        /// </summary>
        private sealed class OutboundSkeleton
        {
            public OutboundSkeleton(Skeleton skeleton, string subject)
            {
                Skeleton = skeleton;
                Subject = subject;
            }

            public Skeleton Skeleton { get; }
            public string Subject { get; }
        }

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

        /// <summary>
        /// Indexed by the integer value of IKRigBoneMapping; entries with no matching link stay -1.
        /// </summary>
        public int[] mapping = Enumerable.Repeat(-1, 63).ToArray();
        /// <summary>
        /// boneCount stays 0 until Initialize loads the resource, and Activate uses that to retry.
        /// </summary>
        public Skeleton manny;
        private nint streamInterface = nint.Zero;


        private CancellationTokenSource _sendCts;
        private Task _sendTask;
        /// <summary>
        /// Makes enqueueing, activation and stopping mutually exclusive, so the channel cannot be
        /// completed between the IsEnabled check and the write.
        /// </summary>
        private readonly object _sendLock = new();
        private Channel<OutboundSkeleton> _skeletonChannel = CreateSkeletonChannel();
        /// <summary>
        /// A completed channel rejects writes, so this flag tells ResetSendChannel to build a new
        /// one.
        /// </summary>
        private bool _skeletonChannelClosed;

        private static Channel<OutboundSkeleton> CreateSkeletonChannel()
        {
            // In DropOldest mode writers never wait; when the sender falls behind, older frames
            // are discarded in favour of the newest.
            return Channel.CreateBounded<OutboundSkeleton>(
                new BoundedChannelOptions(16)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    FullMode = BoundedChannelFullMode.DropOldest
                });
        }

        /// <summary>
        /// No skeleton is loaded here; Activate loads it because boneCount is still 0.
        /// </summary>
        public LiveLink() : base(new SceneEntity())
        {
            Name = "Actor 0";
        }

        public LiveLink(SceneEntity owner) : base(owner)
        {
            Initialize();
            // Null when the owner has no Actor.
            Name = owner.GetComponent<Actor>()?.Name;
            Owner.AddComponent(this);
        }

        private void Initialize()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            if (assembly == null)
                return;
            string manifestResourceName = "CalvaVo.Resources.Assets.SKM_Manny.json";
            using (Stream stream = assembly.GetManifestResourceStream(manifestResourceName))
            {
                if (stream == null)
                    return;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    string? json = streamReader.ReadToEnd();
                    SkeletonData skeletonData = JsonConvert.DeserializeObject<SkeletonData>(json);
                    if (skeletonData != null)
                    {
                        // Bones are placed at their id in an array of Skeleton.MaxBones, so every
                        // id must be below that bound.
                        manny.boneCount = skeletonData.Skeleton.Count;
                        manny.bones = new Bone[Skeleton.MaxBones];

                        foreach (var bone in skeletonData.Skeleton)
                        {
                            // Negating the X position together with the Y and Z quaternion
                            // components mirrors each bone across the YZ plane, keeping position
                            // and rotation consistent.
                            Bone mannyBone = new Bone()
                            {
                                name = bone.name,
                                x = -bone.position.x,
                                y = bone.position.y,
                                z = bone.position.z,
                                qx = bone.rotation.x,
                                qy = -bone.rotation.y,
                                qz = -bone.rotation.z,
                                qw = bone.rotation.w,
                                sx = bone.scale.x,
                                sy = bone.scale.y,
                                sz = bone.scale.z,
                                parentIndex = bone.parent,
                            };
                            manny.bones[bone.id] = mannyBone;
                        }
                    }

                    SkeletonLinkData linksData = JsonConvert.DeserializeObject<SkeletonLinkData>(json);
                    if (linksData != null)
                    {
                        // Every enum value except Count and None is looked up by name among the
                        // links; the first match's bone name is resolved to its id and stored at
                        // that enum value's index.
                        foreach (IKRigBoneMapping boneMapping in Enum.GetValues(typeof(IKRigBoneMapping)))
                        {
                            if (boneMapping != IKRigBoneMapping.Count && boneMapping != IKRigBoneMapping.None)
                            {
                                Link match = linksData.SkeletonLink.FirstOrDefault(link => link.Label == boneMapping.ToString());
                                if (match != null && !string.IsNullOrEmpty(match.data))
                                {
                                    int indexInSkeleton = skeletonData.Skeleton.Find(b => b.name == match.data).id;
                                    mapping[(int)boneMapping] = indexInSkeleton;
                                }
                            }
                        }
                    }
                }
            }
        }

        public void AddSubject()
        {
            LiveLinkPlugin liveLinkPlugin = Project.Instance?.GetPlugin(typeof(LiveLinkPlugin)) as LiveLinkPlugin;
            // Nothing happens when there is no project or no LiveLinkPlugin.
            liveLinkPlugin?.AddSubject(this.Name);
        }

        public void RemoveSubject()
        {
            LiveLinkPlugin liveLinkPlugin = Project.Instance?.GetPlugin(typeof(LiveLinkPlugin)) as LiveLinkPlugin;
            liveLinkPlugin?.RemoveSubject(this.Name);
        }

        private void EnsureSendLoop()
        {
            // A new loop starts only when none exists or the previous one has completed.
            if (_sendTask != null && !_sendTask.IsCompleted)
                return;

            _sendCts = new CancellationTokenSource();
            _sendTask = Task.Run(() => SendLoopAsync(_sendCts.Token));
        }

        private void ResetSendChannel()
        {
            if (_skeletonChannelClosed)
            {
                _skeletonChannel = CreateSkeletonChannel();
                _skeletonChannelClosed = false;
            }
        }


        private void StopSendLoop()
        {
            // Cancelling ends a pending read, and completing the channel makes later reads throw
            // ChannelClosedException; either one ends the loop.
            _sendCts?.Cancel();
            _skeletonChannel.Writer.TryComplete();
            _skeletonChannelClosed = true;
        }

        private async Task SendLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                OutboundSkeleton outbound;
                try
                {
                    outbound = await _skeletonChannel.Reader.ReadAsync(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ChannelClosedException)
                {
                    break;
                }

                // The plugin is looked up per frame, and frames are dropped while none is loaded.
                if (Project.Instance?.GetPlugin(typeof(LiveLinkPlugin)) is LiveLinkPlugin plugin)
                {
                    // Copied into a local because SendSkeleton takes the skeleton by ref.
                    Skeleton skeleton = outbound.Skeleton;
                    plugin.SendSkeleton(ref skeleton, outbound.Subject);
                }
            }
        }

        private void EnqueueSkeleton(Skeleton skeleton)
        {
            // Skeletons arriving after Deactivate are dropped, so a removed subject is not sent
            // again.
            lock (_sendLock)
            {
                if (!IsEnabled)
                    return;
                ResetSendChannel();
                EnsureSendLoop();
                _skeletonChannel.Writer.TryWrite(new OutboundSkeleton(skeleton, Name));
            }
        }

        public void ProcessLiveLink()
        {
            // manny is passed by ref together with mapping; no Actor or processor gives null, and
            // nothing is queued.
            Skeleton? skeleton = Owner.GetComponent<Actor>()?.IkRigProcessor?.Retarget(ref manny, mapping);
            if (skeleton.HasValue)
                EnqueueSkeleton(skeleton.Value);
        }

        public override void Update()
        {
            base.Update();
            // Each update queues a new frame, and the frame is dropped while the component is
            // disabled.
            ProcessLiveLink();
        }

        public override void Activate()
        {
            base.Activate();

            // Retries loading when the constructor did not load the skeleton, as with the
            // parameterless constructor.
            if (this.manny.boneCount == 0)
                Initialize();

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
            // The subject is removed before the loop is stopped, under the same lock as
            // enqueueing.
            RemoveSubject();
            lock (_sendLock)
                StopSendLoop();
        }

        /// <summary>
        /// Raw rig bytes are ignored; this component retargets through OnRig with the processor
        /// instead.
        /// </summary>
        public void OnRig(byte[] rig, double timecode) { }

        public void OnRig(IKRigProcessor rig, double timecode)
        {
            // The rig argument is not used; the owner's Actor processor is retargeted, exactly as
            // in ProcessLiveLink.
            Skeleton? skeleton = Owner.GetComponent<Actor>()?.IkRigProcessor?.Retarget(ref manny, mapping);
            if (skeleton.HasValue)
                EnqueueSkeleton(skeleton.Value);
        }
        /// <summary>
        /// Blendshape and audio frames are ignored.
        /// </summary>
        public void OnBlendshape(float[] bs, double timecode) { }
        public void OnAudio(float[] audio, TimeSpan time) { }
    }
}
