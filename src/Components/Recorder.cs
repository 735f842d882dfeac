/*
 * Records one actor's motion, raw keypoints, blend-shape weights and audio for each take, plays
 * them back against the take recorder's clock, and exports a take as FBX, BVH or GLB plus a WAV
 * file. Each kind of data is kept in its own nested dictionary, keyed first by slate and then by
 * take name, holding a list of timestamped float frames. The IDataSink callbacks feed RecordFrame
 * while the take recorder is recording, and Update pulls frames back out through
 * GetNextFrameForPlayback, using per-stream head indexes kept between calls. Serialization hooks
 * pack audio into gzip-compressed base64 PCM16 before saving. After loading, they rebuild the
 * audio frames and recompute the filtered keypoint copies from the raw ones. RemoveTakeData and
 * RestoreTakeData take a take's lists out and put the same lists back.
 */
using Newtonsoft.Json;
using CalvaVo.DllImports;
using CalvaVo.Properties;
using CalvaVo.Utilities;
using NAudio.Wave;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows;

namespace CalvaVo.Components
{
    /// <summary>
    /// With opt-in serialization only the JsonProperty fields are written: animations, raw
    /// keypoints, blend shapes and compressed audio. The float audio frames and the filtered
    /// keypoints are JsonIgnore and are rebuilt by the serialization hooks.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class Recorder : Component, IDataSink
    {
        /// <summary>
        /// Audio frames carry no format of their own, so this rate and the channel count below are
        /// used both for the WAV export and as the values stored in each compressed track.
        /// </summary>
        const int DefaultSampleRate = 48000;
        const int DefaultChannels = 2;

        /// <summary>
        /// Saved form of one take's audio. AudioData is base64 of gzip of all frames' samples as
        /// 16-bit values in machine byte order, and TimecodesData is the same for the frame
        /// timecodes as doubles. For example, 100 frames of 960 samples become 96000 shorts (192000
        /// bytes) plus 800 bytes of timecodes before compression.
        /// </summary>
        internal sealed class CompressedAudioTrack
        {
            public int SampleRate { get; set; }
            public int Channels { get; set; }
            public int SamplesPerFrame { get; set; }
            public int FrameCount { get; set; }
            public string? AudioData { get; set; }
            public string? TimecodesData { get; set; }
            public string? Format { get; set; }
        }

        /// <summary>
        /// Holds the lists RemoveTakeData took out, so RestoreTakeData can put the same list
        /// objects back; a null member means that store had nothing for the take.
        /// </summary>
        internal sealed class TakeDataSnapshot
        {
            public List<Recorder.Keyframe>? Animations { get; set; }
            public List<Recorder.Keyframe>? RawKeypoints { get; set; }
            public List<Recorder.Keyframe>? BlendShapes { get; set; }
            public List<Recorder.Keyframe>? Audio { get; set; }
            public CompressedAudioTrack? CompressedAudio { get; set; }
        }

        /// <summary>
        /// Playback heads: the index of the frame last returned for a stream, passed by ref into
        /// GetNextFrameForPlayback. Animation and filtered keypoint lookups share this first one.
        /// </summary>
        int last_keyframe_head = 0;
        int last_keyframe_bs_head = 0;
        int last_keyframe_audio_head = 0;

        public enum ExportType
        {
            FBX,
            BVH,
            GLTF
        }

        /// <summary>
        /// One sample of any stream: a timecode in milliseconds and its values. RecordFrame stores
        /// the caller's array itself, not a copy.
        /// </summary>
        internal struct Keyframe
        {
            public double timecode;
            public float[] keypoints;
        }

        public struct SkeletonInfo
        {
            public Skeleton skeleton;
            public int[] mapping;
        }

        /// <summary>
        /// Loads an embedded JSON skeleton. It fills bones by their id and maps each
        /// IKRigBoneMapping slot to a bone id through the file's labelled links. If the resource is
        /// missing or unparsable, the mapping comes back as all -1.
        /// </summary>
        public static SkeletonInfo ParseSkeletonData(string skeleton_definition)
        {
            SkeletonInfo info = new SkeletonInfo();
            info.skeleton = new Skeleton();
            // One entry per IKRigBoneMapping value, indexed by its int value; -1 marks a slot with
            // no bone.
            info.mapping = Enumerable.Repeat(-1, 63).ToArray();

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            if (assembly != null)
            {
                // The file name is appended to the resource prefix, so "NeoBot.json" is looked up
                // as "CalvaVo.Resources.Assets.NeoBot.json".
                using (var stream = assembly.GetManifestResourceStream("CalvaVo.Resources.Assets." + skeleton_definition))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var result = reader.ReadToEnd();
                            var skeleton_data = Newtonsoft.Json.JsonConvert.DeserializeObject<SkeletonData>(result);
                            if (skeleton_data != null)
                            {
                                info.skeleton.boneCount = skeleton_data.Skeleton.Count;
                                // The array has Skeleton.MaxBones entries however many bones the
                                // file lists, so any bone id from 0 to MaxBones-1 can be stored in
                                // its own slot.
                                info.skeleton.bones = new Bone[Skeleton.MaxBones];

                                //Array Indexed By Bone.id
                                skeleton_data.Skeleton.ForEach(bone =>
                                {
                                    Bone bone_temp = new Bone();
                                    bone_temp.name = bone.name;
                                    // Position x and the quaternion's y and z are negated
                                    // together; this is one mirror across the X axis, applied
                                    // consistently to location and rotation.
                                    bone_temp.y = bone.position.y;
                                    bone_temp.x = -bone.position.x;
                                    bone_temp.z = bone.position.z;
                                    bone_temp.qx = bone.rotation.x;
                                    bone_temp.qy = -bone.rotation.y;
                                    bone_temp.qz = -bone.rotation.z;
                                    bone_temp.qw = bone.rotation.w;
                                    bone_temp.sx = bone.scale.x;
                                    bone_temp.sy = bone.scale.y;
                                    bone_temp.sz = bone.scale.z;
                                    bone_temp.parentIndex = bone.parent;
                                    info.skeleton.bones[bone.id] = bone_temp;
                                });
                            }

                            // The same JSON text is parsed a second time, now for its SkeletonLink
                            // list, which maps mapping labels to bone names.
                            var link_skeleton_data = Newtonsoft.Json.JsonConvert.DeserializeObject<SkeletonLinkData>(result);
                            if (link_skeleton_data != null)
                            {
                                foreach (CalvaVo.DllImports.IKRigBoneMapping boneMapping in Enum.GetValues(typeof(CalvaVo.DllImports.IKRigBoneMapping)))
                                {
                                    // Count and None are not bone slots, so they never receive an
                                    // id.
                                    if (boneMapping == CalvaVo.DllImports.IKRigBoneMapping.Count || boneMapping == CalvaVo.DllImports.IKRigBoneMapping.None)
                                        continue;

                                    // A link matches when its Label equals the enum member's name;
                                    // links with empty data leave the slot at -1.
                                    var match = link_skeleton_data.SkeletonLink.FirstOrDefault(link => link.Label == boneMapping.ToString());
                                    if (match != null)
                                    {
                                        if (string.IsNullOrEmpty(match.data))
                                            continue;

                                        // The link's data is a bone name, and the id of the bone
                                        // with that name is what the mapping slot stores.
                                        var id = skeleton_data.Skeleton.Find(b => b.name == match.data).id;
                                        info.mapping[(int)boneMapping] = id;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Gives the copy its own bones array of the same length, so writes into the copy's array
        /// by FitSkeleton or Retarget leave the source's array as parsed.
        /// </summary>
        public static Skeleton CloneSkeleton(in Skeleton source)
        {
            var skeleton = new Skeleton();
            skeleton.boneCount = source.boneCount;
            skeleton.bones = new Bone[source.bones.Length];
            Array.Copy(source.bones, skeleton.bones, source.bones.Length);
            return skeleton;
        }

        /// <summary>
        /// Writes the take in the chosen format into the folder at path, then always tries the WAV
        /// export. The FBX branch returns early when settings is not a dictionary, and that also
        /// skips the audio.
        /// </summary>
        public void Export(string path, TakeRecorder.Take take, ExportType type, object settings)
        {
            // Spaces become underscores throughout, so slate "Scene 1" starts the name with
            // "Scene_1_". A missing actor leaves an empty segment between take name and time, and
            // the time pattern puts the day before the month.
            var file_name = $"{take.Slate}_{take.Name}_{Owner.GetComponent<Actor>()?.Name}_{take.Time.ToString("yyyy_dd_MM_HH_mm_ss")}".Replace(" ", "_");

            if(type == ExportType.FBX)
            {
                var fbx_plugin = Project.Instance?.GetPlugin(typeof(FbxPlugin)) as FbxPlugin;
                if(fbx_plugin != null)
                {
                    if(settings is not Dictionary<string, object> settings_dict)
                        return;

                    settings_dict.TryGetValue("Skeleton", out object? skeleton);
                    settings_dict.TryGetValue("FbxType", out object? fbxtype);
                    settings_dict.TryGetValue("Version", out object? version);

                    // The source rig is always NeoBot. The "Skeleton" setting picks the target:
                    // "mixamo" gives Mixamo, "lannotix" gives LannoTix, and "unreal", any other
                    // value or no value gives SKM_Manny.
                    var skeleton_from = ParseSkeletonData("NeoBot.json");
                    SkeletonInfo skeleton_to;

                    if (skeleton != null && skeleton.ToString() == "unreal")
                    {
                        skeleton_to = ParseSkeletonData("SKM_Manny.json");
                    }
                    else if (skeleton != null && skeleton.ToString() == "mixamo")
                    {
                        skeleton_to = ParseSkeletonData("Mixamo.json");
                    }
                    else if (skeleton != null && skeleton.ToString() == "lannotix")
                    {
                        skeleton_to = ParseSkeletonData("LannoTix.json");
                    }
                    else
                    {
                        skeleton_to = ParseSkeletonData("SKM_Manny.json");
                    }

                    // A caller-given int[] "mapping" replaces the parsed one, and a value of any
                    // other type keeps the parsed one. When the key is absent, the parsed mapping
                    // is added so the plugin receives it in the JSON. The caller's dictionary is
                    // changed in place.
                    if (settings_dict.ContainsKey("mapping"))
                    {
                        skeleton_to.mapping = settings_dict["mapping"] as int[] ?? skeleton_to.mapping;
                    }
                    else
                    {
                        settings_dict.Add("mapping", skeleton_to.mapping);
                    }

                    if (settings_dict.ContainsKey("actor"))
                    {
                        // The actor entry is always overwritten with the owner's current actor
                        // name, null when there is no Actor.
                        settings_dict["actor"] = Owner.GetComponent<Actor>()?.Name;
                    }
                    else
                    {
                        settings_dict.Add("actor", Owner.GetComponent<Actor>()?.Name);
                    }

                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(settings_dict);
                    // The plugin is set up with the target skeleton and the full settings JSON
                    // before any frame is keyed.
                    fbx_plugin.Initialize(ref skeleton_to.skeleton, json);

                    var actor = Owner.GetComponent<Actor>();

                    List<Keyframe>? k_frames = null;
                    List<Keyframe>? kp_frames = null;
                    List<Keyframe>? bs_frames = null;

                    // FBX pairs the animation with the filtered keypoints (the in-memory copy),
                    // not with the raw recorded ones.
                    if (_keyframeAnimations.ContainsKey(take.Slate) && _keyframeAnimations[take.Slate].ContainsKey(take.Name))
                    {
                        k_frames = _keyframeAnimations[take.Slate][take.Name];
                    }

                    if (_inMemoryKeyframeKeypoints.ContainsKey(take.Slate) && _inMemoryKeyframeKeypoints[take.Slate].ContainsKey(take.Name))
                    {
                        kp_frames = _inMemoryKeyframeKeypoints[take.Slate][take.Name];
                    }

                    if (_keyframeBlendShapes.ContainsKey(take.Slate) && _keyframeBlendShapes[take.Slate].ContainsKey(take.Name))
                    {
                        bs_frames = _keyframeBlendShapes[take.Slate][take.Name];
                    }

                    if (k_frames != null)
                    {
                        var index = 0;
                        var count = k_frames.Count;

                        // Unlike BVH and GLB, which build and dispose a processor per export, FBX
                        // creates the actor's processor only when missing and leaves it on the
                        // actor.
                        if (actor != null && actor.IkRigProcessor == null)
                            actor.IkRigProcessor = new CalvaVo.DllImports.IKRigProcessor();

                        foreach (var frame in k_frames)
                        {
                            // Animation frame i is paired with filtered keypoint frame i by
                            // position. When that frame is missing, a default Keyframe with null
                            // keypoints takes its place and triggers the fallback below.
                            var frame_temp = kp_frames != null && index < kp_frames.Count ? kp_frames[index] : new Keyframe();
                            index += 1;

                            float progress = count > 0 ? (float)index / count : 0.0f;
                            if (frame_temp.keypoints == null)
                            {
                                // The fallback is a 236-float buffer whose first 92 values come
                                // from the animation frame, the same fallback Update uses during
                                // playback.
                                frame_temp.keypoints = new float[236];
                                Array.Copy(frame.keypoints, frame_temp.keypoints, 92);
                            }
                            // A copy, so the stored keyframe is left as recorded.
                            var frame_keypoints = (float[])frame.keypoints.Clone();
                            // Element 95 of the copy is set to 1 before fitting; the clone above
                            // keeps this out of the stored frame.
                            frame_keypoints[95] = 1f;

                            // Fresh clones each frame mean fitting and retargeting start from the
                            // parsed skeletons, never from the previous frame's result.
                            var from_temp = CloneSkeleton(in skeleton_from.skeleton);
                            
                            if(actor != null)
                                actor.IkRigProcessor?.FitSkeleton(ref from_temp, frame_keypoints, frame_temp.keypoints);

                            var to_temp = CloneSkeleton(in skeleton_to.skeleton);
                            var remapped = actor?.IkRigProcessor?.Retarget(ref to_temp, skeleton_to.mapping);
                            // With no actor or no retargeted frame, the error is logged and the
                            // frame skipped, as on the BVH path.
                            if (remapped == null)
                            {
                                Logger.Log(MessageType.Error, "FBX export failed to retarget a frame.");
                                continue;
                            }

                            var sk = remapped.Value;
                            fbx_plugin.Key(ref sk, frame.timecode);
                        }
                    }

                    // Blend-shape frames are keyed through the float[] overload with their own
                    // timecodes, independent of the animation frames.
                    if (bs_frames != null)
                    {
                        foreach (var frame in bs_frames)
                        {
                            fbx_plugin.Key(frame.keypoints, frame.timecode);
                        }
                    }

                    // The folder and file name are joined with a backslash.
                    fbx_plugin.Save(path + "\\" + file_name + ".fbx");
                }
            }
            else if (type == ExportType.BVH)
            {
                var bvh_plugin = Project.Instance?.GetPlugin(typeof(BvhPlugin)) as BvhPlugin;

                if (bvh_plugin != null)
                {
                    // Sampling interval of 1000/60 ≈ 16.667 ms, passed to the plugin in seconds as
                    // frame_time ≈ 0.016667.
                    var sample_frame_interval_ms = 1000.0 / 60.0;
                    var init_payload = new Dictionary<string, object>();
                    init_payload["frame_time"] = sample_frame_interval_ms / 1000.0;
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(init_payload);

                    // BVH takes no settings: it always retargets from NeoBot onto Mixamo.
                    var skeleton_to = ParseSkeletonData("Mixamo.json");
                    var skeleton_from = ParseSkeletonData("NeoBot.json");
                    // Every target bone's rotation is set to (0, 0, 0, -1) before Initialize. As a
                    // quaternion this is the identity rotation, because negating all four
                    // components gives the same rotation.
                    for (var bone_index = 0; bone_index < skeleton_to.skeleton.boneCount; bone_index++)
                    {
                        skeleton_to.skeleton.bones[bone_index].qx = 0.0f;
                        skeleton_to.skeleton.bones[bone_index].qy = 0.0f;
                        skeleton_to.skeleton.bones[bone_index].qz = 0.0f;
                        skeleton_to.skeleton.bones[bone_index].qw = -1.0f;
                    }

                    bvh_plugin.Initialize(ref skeleton_to.skeleton, json);

                    // The file is saved only when the take has animation frames; the WAV export
                    // below runs either way.
                    if (KeyRetargetedFrames(take, skeleton_from, skeleton_to, "BVH", bvh_plugin.Key))
                        bvh_plugin.Save(path + "\\" + file_name + ".bvh");
                }
            }
            else if (type == ExportType.GLTF)
            {
                var gltf_plugin = Project.Instance?.GetPlugin(typeof(GltfPlugin)) as GltfPlugin;

                if (gltf_plugin != null)
                {
                    // GLB has no settings window: the take is written on the actor's own NeoBot rig.
                    var skeleton = ParseSkeletonData("NeoBot.json");
                    // Source and target are the same parsed NeoBot skeleton, and its own mapping
                    // is what the plugin receives.
                    var init_payload = new Dictionary<string, object?> { ["mapping"] = skeleton.mapping, ["actor"] = Owner.GetComponent<Actor>()?.Name };
                    gltf_plugin.Initialize(ref skeleton.skeleton, Newtonsoft.Json.JsonConvert.SerializeObject(init_payload));

                    if (KeyRetargetedFrames(take, skeleton, skeleton, "GLB", gltf_plugin.Key))
                        gltf_plugin.Save(path + "\\" + file_name + ".glb");
                }
            }

            // Audio is exported for every export type. Nothing is written when the take has no
            // audio.
            ExportAudio(path + "\\" + file_name + ".wav", take);
        }

        /// <summary>
        /// Matches the skeleton overload of the plugins' Key method, so BVH and GLB can share
        /// KeyRetargetedFrames.
        /// </summary>
        private delegate void KeySkeleton(ref Skeleton skeleton, double timecode);

        /// <summary>
        /// Fits every animation frame of the take on skeleton_from, retargets it onto skeleton_to
        /// and keys the result; false when the take has no animation.
        /// </summary>
        private bool KeyRetargetedFrames(TakeRecorder.Take take, SkeletonInfo skeleton_from, SkeletonInfo skeleton_to, string format, KeySkeleton key)
        {
            List<Keyframe>? keyframe_animations = null;
            List<Keyframe>? keyframe_keypoints = null;

            if (_keyframeAnimations.ContainsKey(take.Slate) && _keyframeAnimations[take.Slate].ContainsKey(take.Name))
            {
                keyframe_animations = _keyframeAnimations[take.Slate][take.Name];
            }

            if (_inMemoryKeyframeKeypoints.ContainsKey(take.Slate) && _inMemoryKeyframeKeypoints[take.Slate].ContainsKey(take.Name))
            {
                keyframe_keypoints = _inMemoryKeyframeKeypoints[take.Slate][take.Name];
            }

            if (keyframe_animations != null)
            {
                var index = 0;
                var count = keyframe_animations.Count;

                // One processor for the whole take, disposed when the method returns.
                using var ik_rig_processor = new CalvaVo.DllImports.IKRigProcessor();
                foreach (var frame in keyframe_animations)
                {
                    // Same pairing and 236-float fallback as the FBX path; a frame that fails to
                    // retarget is logged and skipped, and the method still returns true.
                    var frame_temp = keyframe_keypoints != null && index < keyframe_keypoints.Count ? keyframe_keypoints[index] : new Keyframe();
                    index += 1;

                    float progress = count > 0 ? (float)index / count : 0.0f;

                    if (frame_temp.keypoints == null)
                    {
                        frame_temp.keypoints = new float[236];
                        Array.Copy(frame.keypoints, frame_temp.keypoints, 92);
                    }

                    var frame_keypoints = (float[])frame.keypoints.Clone();
                    frame_keypoints[95] = 1f;
                    var from_temp = CloneSkeleton(in skeleton_from.skeleton);
                    ik_rig_processor.FitSkeleton(ref from_temp, frame_keypoints, frame_temp.keypoints);
                    var to_temp = CloneSkeleton(in skeleton_to.skeleton);
                    var remapped = ik_rig_processor.Retarget(ref to_temp, skeleton_to.mapping);
                    if (remapped == null)
                    {
                        Logger.Log(MessageType.Error, $"{format} export failed to retarget a frame.");
                        continue;
                    }

                    var sk = remapped.Value;
                    key(ref sk, frame.timecode);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the take's audio frames back to back as 16-bit PCM at the default rate and
        /// channel count. Timecodes are not used, so gaps between frames are not filled. The floats
        /// are written in stored order, so with two channels consecutive samples are read as
        /// alternating channels. Any exception is logged instead of thrown.
        /// </summary>
        public void ExportAudio(string path, TakeRecorder.Take take)
        {
            if (!_keyframeAudio.ContainsKey(take.Slate) || !_keyframeAudio[take.Slate].ContainsKey(take.Name))
                return;

            var audioFrames = _keyframeAudio[take.Slate][take.Name];

            try
            {
                using (var writer = new WaveFileWriter(path, new WaveFormat(DefaultSampleRate, 16, DefaultChannels)))
                {
                    byte[] pcmBuffer = Array.Empty<byte>();

                    foreach (var frame in audioFrames)
                    {
                        var samples = frame.keypoints;
                        var byteCount = samples.Length * 2;
                        // The byte buffer grows only when a frame needs more room and is reused
                        // otherwise; only byteCount bytes of it are written for each frame.
                        if (pcmBuffer.Length < byteCount)
                        {
                            pcmBuffer = new byte[byteCount];
                        }

                        for (int i = 0; i < samples.Length; i++)
                        {
                            // Values outside -1..1 are clamped, then scaled by 32767 and rounded.
                            // For example, 0.5 gives 16383.5, which rounds to even as 16384, and
                            // -1 gives -32767, so -32768 is never produced.
                            float clamped = Math.Clamp(samples[i], -1f, 1f);
                            short value = (short)Math.Round(clamped * short.MaxValue);
                            BinaryPrimitives.WriteInt16LittleEndian(pcmBuffer.AsSpan(i * 2), value);
                        }

                        writer.Write(pcmBuffer, 0, byteCount);
                    }
                }
                Logger.Log(MessageType.Info, $"ExportAudio {path} done.");
            }
            catch (Exception ex)
            {
                Logger.Log(MessageType.Error, $"ExportAudio {path} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans from the end for the latest frame whose timecode is at or before the time. When
        /// none qualifies it returns frame 0, and an empty list throws on the first read.
        /// </summary>
        Keyframe FindFrame(double keyframe_time, List<Keyframe> keyframes)
        {
            Keyframe keyframe = keyframes[0];

            for (int i = keyframes.Count - 1; i >= 0; i--)
            {
                if (keyframes[i].timecode <= keyframe_time)
                {
                    keyframe = keyframes[i];
                    break;
                }
            }

            return keyframe;
        }

        /// <summary>
        /// All stores share the shape slate → take name → frames. Raw keypoints are saved; the
        /// filtered copy below is derived from them and never saved.
        /// </summary>
        [JsonProperty]
        readonly Dictionary<string, Dictionary<string, List<Keyframe>>> _keyframeAnimations = new();
        [JsonProperty]
        readonly Dictionary<string, Dictionary<string, List<Keyframe>>> _keyframeKeypoints = new();
        [JsonIgnore]
        readonly Dictionary<string, Dictionary<string, List<Keyframe>>> _inMemoryKeyframeKeypoints = new();
        [JsonProperty]
        readonly Dictionary<string, Dictionary<string, List<Keyframe>>> _keyframeBlendShapes = new();
        /// <summary>
        /// Audio frames are saved only through _compressedAudio, which the serialization hooks fill
        /// and read.
        /// </summary>
        [JsonIgnore]
        readonly Dictionary<string, Dictionary<string, List<Keyframe>>> _keyframeAudio = new();
        [JsonProperty("CompressedAudio")]
        Dictionary<string, Dictionary<string, Recorder.CompressedAudioTrack>> _compressedAudio = new();

        /// <summary>
        /// Creates its own owner entity, and unlike the other constructor does not add itself to
        /// the owner's components.
        /// </summary>
        public Recorder()
            : base(new SceneEntity(null))
        {
        }

        public Recorder(SceneEntity owner)
            : base(owner)
        {
            Owner.AddComponent(this);
        }

        /// <summary>
        /// Appends only while recording with both a current slate and take set. The slate and take
        /// entries are created before the null check, so a null data still leaves an empty list for
        /// the take.
        /// </summary>
        public void RecordFrame(Dictionary<string, Dictionary<string, List<Keyframe>>> dict, float[] data, double time)
        {
            var take_recorder = Project.Instance?.GetComponent<TakeRecorder>();
            if (take_recorder?.CurrentState == TakeRecorder.State.Recording && take_recorder?.CurrentSlate != null && take_recorder?.CurrentTake != null)
            {
                if (!dict.ContainsKey(take_recorder.CurrentSlate))
                {
                    dict.Add(take_recorder.CurrentSlate, new Dictionary<string, List<Keyframe>>());
                }

                if (!dict[take_recorder.CurrentSlate].ContainsKey(take_recorder.CurrentTake))
                    dict[take_recorder.CurrentSlate].Add(take_recorder.CurrentTake, new List<Keyframe>());

                if (data != null)
                    dict[take_recorder.CurrentSlate][take_recorder.CurrentTake].Add(new Keyframe { timecode = time, keypoints = data });
            }
        }

        /// <summary>
        /// Returns the frame to show at the given time and moves the head to it, or null when the
        /// take has no frames or no frame fits. With allowSkip false, frames are instead returned
        /// one per call from the head.
        /// </summary>
        public Keyframe? GetNextFrameForPlayback(Dictionary<string, Dictionary<string, List<Keyframe>>> dict, TakeRecorder.Take takeInfo, double currentPlaybackTime, ref int last_keyframe_head, bool allowSkip = true)
        {
            if (!dict.TryGetValue(takeInfo.Slate, out var stored) ||
                !stored.TryGetValue(takeInfo.Name, out var frames) || frames.Count == 0)
                return null;

            Keyframe? currentFrame = null;

            // Take audio (allowSkip false) plays every frame in order from the head, frame 0 first,
            // and gets null after the last one, which ends the take's sound.
            if (!allowSkip)
                return last_keyframe_head >= 0 && last_keyframe_head < frames.Count ? frames[last_keyframe_head++] : null;

            //sync recording and playback speed
            if (frames[Math.Clamp(last_keyframe_head, 0, frames.Count - 1)].timecode < currentPlaybackTime)
            {
                //fast-forward
                for (int i = last_keyframe_head; i < frames.Count; i++)
                {
                    if (frames[Math.Clamp(i, 0, frames.Count - 1)].timecode >= currentPlaybackTime)
                    {
                        int head = Math.Clamp(i - 1, 0, frames.Count - 1);
                        currentFrame = frames[head];
                        last_keyframe_head = head;
                        break;
                    }
                }

                // Past the last frame's timecode: hold the last frame.
                if (currentFrame == null)
                {
                    last_keyframe_head = frames.Count - 1;
                    currentFrame = frames[last_keyframe_head];
                }
            }
            else
            {
                //rewind
                for (int i = last_keyframe_head; i >= 0; i--)
                {
                    if (frames[Math.Clamp(i, 0, frames.Count - 1)].timecode < currentPlaybackTime)
                    {
                        currentFrame = frames[Math.Clamp(i, 0, frames.Count - 1)];
                        last_keyframe_head = Math.Clamp(i, 0, frames.Count - 1);
                        break;
                    }
                }
            }

            return currentFrame;
        }

        /// <summary>
        /// Because allowSkip is false, the time is not consulted: each call returns the frame at
        /// head and advances it.
        /// </summary>
        internal Keyframe? GetNextAudioFrame(TakeRecorder.Take takeInfo, double playbackTimeMs, ref int head)
        {
            return GetNextFrameForPlayback(_keyframeAudio, takeInfo, playbackTimeMs, ref head, allowSkip: false);
        }

        /// <summary>
        /// Puts the audio head on the last frame that starts before the time (frame 0 when none
        /// does), so the take audio goes on from there.
        /// </summary>
        internal void SeekAudio(TakeRecorder.Take takeInfo, double playbackTimeMs, ref int head)
        {
            // With timecodes 0, 20, 40 and time 30, the head becomes 1. A time at or before the
            // first frame gives -1 from FindLastIndex, which Max raises to 0. An unknown take
            // leaves the head unchanged.
            if (_keyframeAudio.TryGetValue(takeInfo.Slate, out var takes) && takes.TryGetValue(takeInfo.Name, out var frames))
                head = Math.Max(0, frames.FindLastIndex(frame => frame.timecode < playbackTimeMs));
        }

        internal bool HasAudioData(TakeRecorder.Take take)
        {
            return _keyframeAudio.TryGetValue(take.Slate, out var takes) &&
                   takes.TryGetValue(take.Name, out var frames) &&
                   frames.Count > 0;
        }

        /// <summary>
        /// Runs the lookups only to move the heads to the current playback time; the returned
        /// frames are discarded. The audio head is moved by time here, since the default allowSkip
        /// is true.
        /// </summary>
        public void Seek()
        {
            var takeRecorder = Project.Instance?.GetComponent<TakeRecorder>();
            if (takeRecorder == null || takeRecorder.LoadedTake == null)
                return;

            var time = takeRecorder.CurrentPlaybackTime.TotalMilliseconds;
            GetNextFrameForPlayback(_keyframeAnimations, takeRecorder.LoadedTake.Value, time, ref last_keyframe_head);
            GetNextFrameForPlayback(_inMemoryKeyframeKeypoints, takeRecorder.LoadedTake.Value, time, ref last_keyframe_head);
            GetNextFrameForPlayback(_keyframeBlendShapes, takeRecorder.LoadedTake.Value, time, ref last_keyframe_bs_head);
            GetNextFrameForPlayback(_keyframeAudio, takeRecorder.LoadedTake.Value, time, ref last_keyframe_audio_head);
        }

        /// <summary>
        /// Plays back the loaded take at the take recorder's current time. It fills the actor's
        /// buffers from the animation and keypoint frames and pushes blend-shape weights to Lipsync
        /// and to every IDataSink.
        /// </summary>
        public void Update()
        {
            var takeRecorder = Project.Instance?.GetComponent<TakeRecorder>();
            var take = takeRecorder?.LoadedTake;
            if (takeRecorder == null || take == null)
                return;

            var time = takeRecorder.CurrentPlaybackTime.TotalMilliseconds;

            var actor = Owner.GetComponent<Actor>();
            var lipsync = Owner.GetComponent<Lipsync>();

            if (actor != null)
            {
                var kf_back = GetNextFrameForPlayback(_keyframeAnimations, take.Value, time, ref last_keyframe_head);
                var kf_back_temp = GetNextFrameForPlayback(_inMemoryKeyframeKeypoints, take.Value, time, ref last_keyframe_head);
                if (kf_back != null)
                {
                    actor.Tracking = true;
                    // Each played frame gets new arrays instead of reusing the actor's, and the
                    // whole animation frame is copied into the 160-float buffer.
                    actor.keypoint_buffer = new float[160];
                    // The raw buffer prefers the filtered keypoint frame. Without one, it takes
                    // the first 92 animation values into 236 floats, the same fallback the exports
                    // use.
                    if (kf_back_temp != null && kf_back_temp.Value.keypoints != null)
                    {
                        actor.raw_keypoint_buffer = new float[236];
                        Array.Copy(kf_back_temp.Value.keypoints, actor.raw_keypoint_buffer, kf_back_temp.Value.keypoints.Length);
                    }
                    else
                    {
                        actor.raw_keypoint_buffer = new float[236];
                        Array.Copy(kf_back.Value.keypoints, actor.raw_keypoint_buffer, 92);
                    }
                    Array.Copy(kf_back.Value.keypoints, actor.keypoint_buffer, kf_back.Value.keypoints.Length);
                    actor.Update();
                }
            }

            if (lipsync != null)
            {
                var kf = GetNextFrameForPlayback(_keyframeBlendShapes, take.Value, time, ref last_keyframe_bs_head);
                if (kf != null)
                {
                    lipsync.SetMorphWeights(kf.Value.keypoints);
                    // This recorder is itself an IDataSink, and its OnBlendshape ignores the call
                    // unless the take recorder is recording.
                    var components = Owner.GetComponents<IDataSink>();
                    foreach (var component in components)
                    {
                        component?.OnBlendshape(kf.Value.keypoints, time);
                    }
                }
            }
        }

        /// <summary>
        /// Records the actor's current keypoint_buffer as animation and its raw_keypoint_buffer as
        /// raw keypoints, both stamped with the given time.
        /// </summary>
        public void OnRig(byte[] rig, double time)
        {
            if (Project.Instance?.GetComponent<TakeRecorder>()?.CurrentState != TakeRecorder.State.Recording)
                return;

            var actor = Owner.GetComponent<Actor>();
            if (actor != null)
            {
                RecordFrame(_keyframeAnimations, actor.keypoint_buffer, time);
                RecordFrame(_keyframeKeypoints, actor.raw_keypoint_buffer, time);
            }
        }

        public void OnBlendshape(float[] weights, double time)
        {
            if (Project.Instance?.GetComponent<TakeRecorder>()?.CurrentState != TakeRecorder.State.Recording)
                return;

            RecordFrame(_keyframeBlendShapes, weights, time);
        }

        public void OnAudio(float[] audio, TimeSpan time)
        {
            if (Project.Instance?.GetComponent<TakeRecorder>()?.CurrentState != TakeRecorder.State.Recording)
                return;

            // The audio time is converted to milliseconds so audio frames share the timecode unit
            // of the other streams.
            RecordFrame(_keyframeAudio, audio, time.TotalMilliseconds);
        }

        public override void Activate()
        {
            base.Activate();
            return;
        }

        public override void Deactivate()
        {
            base.Deactivate();
            return;
        }

        /// <summary>
        /// Before saving, rebuilds _compressedAudio from the float audio frames so the JSON carries
        /// the current audio. Takes with no frames and slates left with no tracks are omitted.
        /// Samples are converted to 16-bit values the same way as in ExportAudio.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            // Clearing first keeps tracks of takes no longer in _keyframeAudio out of the save.
            _compressedAudio.Clear();

            foreach (var sceneEntry in _keyframeAudio)
            {
                var slate = sceneEntry.Key;
                var takes = sceneEntry.Value;
                var compressedTakes = new Dictionary<string, CompressedAudioTrack>();

                foreach (var takeEntry in takes)
                {
                    var takeName = takeEntry.Key;
                    var frames = takeEntry.Value;
                    if (frames.Count == 0)
                        continue;

                    // The sample count of frame 0 is used for every frame of the take, and it is
                    // stored in the track to split the samples back into frames on load.
                    var samplesPerFrame = frames[0].keypoints.Length;
                    var pcmData = new short[frames.Count * samplesPerFrame];
                    var timecodes = new double[frames.Count];

                    for (int i = 0; i < frames.Count; i++)
                    {
                        timecodes[i] = frames[i].timecode;
                        var frameSamples = frames[i].keypoints;
                        int baseIndex = i * samplesPerFrame;

                        for (int j = 0; j < samplesPerFrame; j++)
                        {
                            float sample = Math.Clamp(frameSamples[j], -1f, 1f);
                            pcmData[baseIndex + j] = (short)Math.Round(sample * short.MaxValue);
                        }
                    }

                    var audioBytes = new byte[pcmData.Length * sizeof(short)];
                    Buffer.BlockCopy(pcmData, 0, audioBytes, 0, audioBytes.Length);

                    var timecodeBytes = new byte[timecodes.Length * sizeof(double)];
                    Buffer.BlockCopy(timecodes, 0, timecodeBytes, 0, timecodeBytes.Length);

                    var track = new CompressedAudioTrack
                    {
                        SampleRate = DefaultSampleRate,
                        Channels = DefaultChannels,
                        SamplesPerFrame = samplesPerFrame,
                        FrameCount = frames.Count,
                        AudioData = Convert.ToBase64String(CompressBytes(audioBytes)),
                        TimecodesData = Convert.ToBase64String(CompressBytes(timecodeBytes)),
                        Format = "PCM16"
                    };

                    compressedTakes[takeName] = track;
                }

                if (compressedTakes.Count > 0)
                {
                    _compressedAudio[slate] = compressedTakes;
                }
            }
        }

        /// <summary>
        /// After loading, turns each compressed track back into float frames and then recomputes
        /// the filtered keypoints for every saved raw take.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            _keyframeAudio.Clear();

            foreach (var sceneEntry in _compressedAudio)
            {
                var slate = sceneEntry.Key;
                if (!_keyframeAudio.ContainsKey(slate))
                    _keyframeAudio[slate] = new Dictionary<string, List<Keyframe>>();

                foreach (var takeEntry in sceneEntry.Value)
                {
                    var takeName = takeEntry.Key;
                    var track = takeEntry.Value;
                    if (track.AudioData == null || track.TimecodesData == null)
                        continue;

                    var audioBytes = DecompressBytes(Convert.FromBase64String(track.AudioData));
                    var timecodeBytes = DecompressBytes(Convert.FromBase64String(track.TimecodesData));

                    var pcmData = new short[audioBytes.Length / sizeof(short)];
                    Buffer.BlockCopy(audioBytes, 0, pcmData, 0, audioBytes.Length);
                    var timecodes = new double[timecodeBytes.Length / sizeof(double)];
                    Buffer.BlockCopy(timecodeBytes, 0, timecodes, 0, timecodeBytes.Length);

                    var samplesPerFrame = track.SamplesPerFrame;
                    // A stored frame count of 0 falls back to the number of timecodes. Takes with
                    // no samples per frame or no frames are skipped.
                    var frameCount = track.FrameCount > 0 ? track.FrameCount : timecodes.Length;
                    if (samplesPerFrame <= 0 || frameCount <= 0)
                        continue;

                    var restoredFrames = new List<Keyframe>(frameCount);
                    for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
                    {
                        var samples = new float[samplesPerFrame];
                        var offset = frameIndex * samplesPerFrame;
                        for (int s = 0; s < samplesPerFrame; s++)
                        {
                            var idx = offset + s;
                            // If the sample data runs short, the rest of that frame stays zero.
                            if (idx >= pcmData.Length)
                                break;
                            // Divides by 32767, so a stored 16384 comes back as about 0.50002
                            // instead of exactly 0.5.
                            samples[s] = pcmData[idx] / (float)short.MaxValue;
                        }

                        // A frame without a stored timecode gets 0.
                        var timecode = frameIndex < timecodes.Length ? timecodes[frameIndex] : 0;
                        restoredFrames.Add(new Keyframe { timecode = timecode, keypoints = samples });
                    }

                    _keyframeAudio[slate][takeName] = restoredFrames;
                }
            }

            // Filtered keypoints are never saved, so they must be rebuilt here for every take with
            // raw data, or playback and FBX would fall back to the animation frames.
            foreach (var sceneEntry in _keyframeKeypoints)
            {
                foreach (var takeEntry in sceneEntry.Value)
                {
                    ApplyFilterToTake(sceneEntry.Key, takeEntry.Key);
                }
            }
        }

        /// <summary>
        /// Rebuilds the filtered keypoints of one take from its raw frames. Without raw data it
        /// returns and leaves any existing filtered entry as it was.
        /// </summary>
        internal void ApplyFilterToTake(string slate, string takeName)
        {
            if (!_keyframeKeypoints.TryGetValue(slate, out var scenes) || !scenes.TryGetValue(takeName, out var raw_frames))
                return;

            var filtered_copy = new List<Keyframe>(raw_frames.Count);
            foreach (var frame in raw_frames)
            {
                // Each frame's values are copied into a new array, so the filter below changes
                // only the copy and never the raw frames that get saved.
                float[] kp_copy = new float[frame.keypoints.Length];
                Array.Copy(frame.keypoints, kp_copy, frame.keypoints.Length);
                filtered_copy.Add(new Keyframe { timecode = frame.timecode, keypoints = kp_copy });
            }

            MocapFilter.ApplyWLSFilter(filtered_copy, 83.3f, 10.0f);

            if (!_inMemoryKeyframeKeypoints.ContainsKey(slate))
                _inMemoryKeyframeKeypoints[slate] = new Dictionary<string, List<Keyframe>>();

            _inMemoryKeyframeKeypoints[slate][takeName] = filtered_copy;
        }

        /// <summary>
        /// The gzip stream must be disposed before ToArray so it writes its final block. leaveOpen
        /// keeps the memory stream usable after that.
        /// </summary>
        private static byte[] CompressBytes(byte[] data)
        {
            using var memoryStream = new MemoryStream();
            using (var gzip = new GZipStream(memoryStream, CompressionLevel.Optimal, leaveOpen: true))
            {
                gzip.Write(data, 0, data.Length);
            }
            return memoryStream.ToArray();
        }

        private static byte[] DecompressBytes(byte[] data)
        {
            using var input = new MemoryStream(data);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            return output.ToArray();
        }

        /// <summary>
        /// Takes the take out of every store and drops slate dictionaries left empty. The filtered
        /// keypoints are removed but not kept, since RestoreTakeData recomputes them from raw.
        /// Returns null when no kept store held the take.
        /// </summary>
        public TakeDataSnapshot? RemoveTakeData(TakeRecorder.Take take)
        {
            var snapshot = new TakeDataSnapshot();
            bool removedAny = false;

            if (_keyframeAnimations.TryGetValue(take.Slate, out var animScene) && animScene.Remove(take.Name, out var animList))
            {
                snapshot.Animations = animList;
                removedAny = true;
                if (animScene.Count == 0)
                    _keyframeAnimations.Remove(take.Slate);
            }

            if (_keyframeKeypoints.TryGetValue(take.Slate, out var rawScene) && rawScene.Remove(take.Name, out var rawList))
            {
                snapshot.RawKeypoints = rawList;
                removedAny = true;
                if (rawScene.Count == 0)
                    _keyframeKeypoints.Remove(take.Slate);
            }

            if (_inMemoryKeyframeKeypoints.TryGetValue(take.Slate, out var filteredScene))
            {
                filteredScene.Remove(take.Name);
                if (filteredScene.Count == 0)
                    _inMemoryKeyframeKeypoints.Remove(take.Slate);
            }

            if (_keyframeBlendShapes.TryGetValue(take.Slate, out var blendScene) && blendScene.Remove(take.Name, out var blendList))
            {
                snapshot.BlendShapes = blendList;
                removedAny = true;
                if (blendScene.Count == 0)
                    _keyframeBlendShapes.Remove(take.Slate);
            }

            if (_keyframeAudio.TryGetValue(take.Slate, out var audioScene) && audioScene.Remove(take.Name, out var audioList))
            {
                snapshot.Audio = audioList;
                removedAny = true;
                if (audioScene.Count == 0)
                    _keyframeAudio.Remove(take.Slate);
            }

            if (_compressedAudio.TryGetValue(take.Slate, out var compressedScene) && compressedScene.Remove(take.Name, out var compressedTrack))
            {
                snapshot.CompressedAudio = compressedTrack;
                removedAny = true;
                if (compressedScene.Count == 0)
                    _compressedAudio.Remove(take.Slate);
            }

            return removedAny ? snapshot : null;
        }

        /// <summary>
        /// Puts each non-null list back under the take, creating slate dictionaries as needed and
        /// replacing any existing entry. Restoring raw keypoints also rebuilds their filtered copy.
        /// </summary>
        public void RestoreTakeData(TakeRecorder.Take take, TakeDataSnapshot snapshot)
        {
            if (snapshot.Animations != null)
            {
                if (!_keyframeAnimations.ContainsKey(take.Slate))
                    _keyframeAnimations[take.Slate] = new Dictionary<string, List<Keyframe>>();
                _keyframeAnimations[take.Slate][take.Name] = snapshot.Animations;
            }

            if (snapshot.RawKeypoints != null)
            {
                if (!_keyframeKeypoints.ContainsKey(take.Slate))
                    _keyframeKeypoints[take.Slate] = new Dictionary<string, List<Keyframe>>();
                _keyframeKeypoints[take.Slate][take.Name] = snapshot.RawKeypoints;
                ApplyFilterToTake(take.Slate, take.Name);
            }

            if (snapshot.BlendShapes != null)
            {
                if (!_keyframeBlendShapes.ContainsKey(take.Slate))
                    _keyframeBlendShapes[take.Slate] = new Dictionary<string, List<Keyframe>>();
                _keyframeBlendShapes[take.Slate][take.Name] = snapshot.BlendShapes;
            }

            if (snapshot.Audio != null)
            {
                if (!_keyframeAudio.ContainsKey(take.Slate))
                    _keyframeAudio[take.Slate] = new Dictionary<string, List<Keyframe>>();
                _keyframeAudio[take.Slate][take.Name] = snapshot.Audio;
            }

            if (snapshot.CompressedAudio != null)
            {
                if (!_compressedAudio.ContainsKey(take.Slate))
                    _compressedAudio[take.Slate] = new Dictionary<string, CompressedAudioTrack>();
                _compressedAudio[take.Slate][take.Name] = snapshot.CompressedAudio;
            }
        }

    }
}
