/*
 * Holds one tracked performer's pose data and turns its keypoint buffers into a fitted skeleton
 * and an IK rig on each update. Update refreshes the actor's project id and then calls
 * ProcessActorAsync. The first call of ProcessActorAsync only creates the IK processor. Later
 * calls fit a clone of the NeoBot skeleton under _sendLock, broadcast the bone transforms through
 * the Mediator, compute the rig bytes and hand them to each IDataSink on the owning entity. The
 * Bones setter separately packs assigned bones into skeleton_buffer.
 */
using CalvaVo.DllImports;
using System;
using CalvaVo.Utilities;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CalvaVo.Components
{
    /// <summary>
    /// With opt-in serialization only members marked JsonProperty are written, so Name is the only
    /// persisted state; buffers, bones and the processor are rebuilt at run time.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class Actor : Component, IDisposable
    {
        private string _name;
        private bool _tracking;
        private Bone[] _bones;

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
        public bool Tracking
        {
            get => _tracking;
            set
            {
                if (_tracking != value)
                {
                    _tracking = value;
                    OnPropertyChanged(nameof(Tracking));
                }
            }
        }
        public Bone[] Bones
        {
            get => _bones;
            set
            {
                if (_bones != value)
                {
                    _bones = value;
                    // Assigning null leaves skeleton_buffer holding whatever the previous
                    // assignment packed into it.
                    if (_bones != null)
                    {
                        // Named bones are packed back to back, seven floats each (position x, y,
                        // z, then quaternion x, y, z, w), so an unnamed bone leaves no gap and
                        // later bones shift forward; with 65 slots, a 66th named bone throws
                        // IndexOutOfRangeException.
                        int index = 0;
                        foreach (var bone in _bones)
                        {
                            if (!string.IsNullOrEmpty(bone.name))
                            {
                                skeleton_buffer[index++] = bone.x;
                                skeleton_buffer[index++] = bone.y;
                                skeleton_buffer[index++] = bone.z;
                                skeleton_buffer[index++] = bone.qx;
                                skeleton_buffer[index++] = bone.qy;
                                skeleton_buffer[index++] = bone.qz;
                                skeleton_buffer[index++] = bone.qw;
                            }
                        }
                    }
                    OnPropertyChanged(nameof(Bones));
                }
            }
        }
        public float[] skeleton_buffer = new float[7 * 65];
        public float[] keypoint_buffer = new float[40 * 4];
        public float[] raw_keypoint_buffer = new float[23 * 4];
        public float[] blendshape_buffer = new float[18];
        /// <summary>
        /// Held for the whole fit-and-rig step in ProcessActorAsync; code that fills the keypoint
        /// buffers can lock the same object so they are not read mid-write.
        /// </summary>
        public readonly object _sendLock = new();
        public IKRigProcessor IkRigProcessor;
        public byte[] ikRig;
        /// <summary>
        /// Parsed once per actor when it is constructed; each fit works on a clone, so this
        /// template is never modified.
        /// </summary>
        Recorder.SkeletonInfo NeoBot = Recorder.ParseSkeletonData("NeoBot.json");
        public Skeleton skeleton;
        int id;
        /// <summary>
        /// Kept in a field so the delegate handed to SetDrawLineCallback stays referenced for as
        /// long as the actor does.
        /// </summary>
        IKRigProcessor.DrawLineCallback drawLineCallback;
        public Actor(SceneEntity owner) : base(owner)
        {
            Owner.AddComponent(this);
        }
        /// <summary>
        /// Builds a placeholder on a new entity and, unlike the constructor above, does not
        /// register itself with that entity.
        /// </summary>
        public Actor() : base(new SceneEntity(null))
        {
            Name = "Dummy";
            Tracking = false;
        }

        public void ProcessActorAsync()
        {
            if (IkRigProcessor != null)
            {
                lock (_sendLock)
                {
                    // The fit runs only when raw_keypoint_buffer holds exactly 59 four-float
                    // points (236 floats); otherwise the skeleton step is skipped, but the rig is
                    // still calculated below.
                    if (raw_keypoint_buffer != null && raw_keypoint_buffer.Length == 59*4)
                    {
                        Skeleton skeleton = Recorder.CloneSkeleton(in NeoBot.skeleton);
                        // boneCount is set to the clone's array length before fitting, so the loop
                        // below covers every bone.
                        skeleton.boneCount = skeleton.bones.Length;
                        IkRigProcessor?.FitSkeleton(ref skeleton, keypoint_buffer, raw_keypoint_buffer);
                        // Unlike skeleton_buffer, this buffer is indexed by bone position, so an
                        // unnamed bone leaves seven zeros in its slot; bone 3, for example, fills
                        // floats 21 to 27.
                        float[] buffer = new float[skeleton.boneCount * 7];
                        List<float> lines = new();
                        for (int i = 0; i < skeleton.boneCount; i++)
                        {
                            int parent = skeleton.bones[i].parentIndex;
                            if (!string.IsNullOrEmpty(skeleton.bones[i].name))
                            {
                                buffer[i * 7] = skeleton.bones[i].x;
                                buffer[i * 7 + 1] = skeleton.bones[i].y;
                                buffer[i * 7 + 2] = skeleton.bones[i].z;
                                buffer[i * 7 + 3] = skeleton.bones[i].qx;
                                buffer[i * 7 + 4] = skeleton.bones[i].qy;
                                buffer[i * 7 + 5] = skeleton.bones[i].qz;
                                buffer[i * 7 + 6] = skeleton.bones[i].qw;
                            }
                            if (parent != -1)
                            {
                                lines.Add(skeleton.GetGlobalTransform(i).Translation.X);
                                lines.Add(skeleton.GetGlobalTransform(i).Translation.Y);
                                lines.Add(skeleton.GetGlobalTransform(i).Translation.Z);
                                lines.Add(skeleton.GetGlobalTransform(parent).Translation.X);
                                lines.Add(skeleton.GetGlobalTransform(parent).Translation.Y);
                                lines.Add(skeleton.GetGlobalTransform(parent).Translation.Z);
                            }
                        }
                        Mediator.Instance.Notify("SendSkeleton", this, buffer);
                    }
                    ikRig = IkRigProcessor?.CalculateRig(keypoint_buffer);
                    if (ikRig != null)
                    {
                        // The rig's last byte carries the actor's project id cast to a byte, so
                        // ids above 255 wrap (256 becomes 0).
                        ikRig[ikRig.Length - 1] = (byte)id;
                    }
                }
            }
            else 
            {
                // Fitting and rig output start only on the next call; this call just creates the
                // processor and registers the draw-line callback.
                IkRigProcessor = new();
                drawLineCallback = OnDrawLine;
                IkRigProcessor.SetDrawLineCallback(drawLineCallback);
            }
            // Raised on every call, even when Bones was not assigned, so bound views refresh each
            // frame.
            OnPropertyChanged(nameof(Bones));
            
            // The time code comes from the project's TakeRecorder when there is one, otherwise
            // 0.0.
            double time = Project.Instance?.GetComponent(typeof(TakeRecorder)) is TakeRecorder rec ? rec.GetRecorderTimeCode() : 0.0;
            var sinks = Owner.GetComponents<IDataSink>();
            if (sinks != null)
            {
                foreach (var sink in sinks)
                {
                    // Sinks are called only when a rig exists; each one receives it twice, once as
                    // bytes and once as the processor itself.
                    if (ikRig != null)
                    {
                        sink?.OnRig(ikRig, time);
                        sink?.OnRig(IkRigProcessor, time);
                    }
                }
            }
        }

        private void OnDrawLine(float p1x, float p1y, float p1z, float p2x, float p2y, float p2z)
        {
            // Relays each line segment from the processor to DrawLine listeners with both
            // endpoints.
            Mediator.Instance.Notify("DrawLine", p1x, p1y, p1z, p2x, p2y, p2z);
        }

        public override void Update()
        {
            base.Update();
            // The id is refreshed before processing so the byte stamped into the rig matches the
            // current project index; without a project the previous id, initially 0, is kept.
            if(Project.Instance != null)
                id = Project.Instance.GetComponentID(this);
            ProcessActorAsync();
        }

        public void Dispose()
        {
            IkRigProcessor?.Dispose();
        }

        public void Refresh()
        {

        }
    }
}
