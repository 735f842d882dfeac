/*
 * Hosts a WebView2 page served from the assembly's embedded resources and mirrors the project's
 * cameras and actors into it by running JavaScript functions. Project entities are split by two
 * filtered CollectionViewSources into cameras and actors, and their collection changes and
 * per-component PropertyChanged events become script calls queued on the Dispatcher. Actor pose
 * updates are not sent one by one: EnqueueActorFrame keeps the newest frame per actor name under a
 * lock, and a 16 ms render-priority DispatcherTimer flushes them all as one script. Nothing
 * reaches the page until navigation succeeds and sets _webViewReady, which also starts that timer
 * and sends the full entity state through ReloadEntities. ToggleTracking raises a reset flag so
 * that frames arriving while the page resets are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Microsoft.Web.WebView2.Core;
using CalvaVo.Components;
using CalvaVo.Utilities;
using CalvaVo.Views;
using System.ComponentModel;


namespace CalvaVo.WebView.Tracking3DView
{
    /// <summary>
    /// Interaction logic for Tracking3DControl.xaml
    /// </summary>
    public partial class Tracking3DControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Static, so F2 in any instance switches it for all of them; while true the pump builds a
        /// script even with no pending frames so the FPS readout keeps refreshing.
        /// </summary>
        private static bool _show_tracking_fps = false;
        /// <summary>
        /// With 16 ms ticks the FPS text is sent on the first tick at or past 250 ms, about every
        /// 16th tick.
        /// </summary>
        private static readonly TimeSpan TrackingFpsInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// About 60 ticks a second; actual tick spacing depends on how busy the dispatcher is.
        /// </summary>
        private static readonly TimeSpan RenderPumpInterval = TimeSpan.FromMilliseconds(16);

        /// <summary>
        /// Created once by StartRenderPump, so it stays null until the first successful navigation.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _renderPump;
        /// <summary>
        /// Set only in the NavigationCompleted handler on success; RunScript, ReloadEntities and
        /// FlushActorUpdates all test it.
        /// </summary>
        private bool _webViewReady = false;
        /// <summary>
        /// Holds 0 or 1 and is used through Interlocked and Volatile, because ToggleTracking swaps
        /// it while OnSkeleton and EnqueueActorFrame read it from whatever thread raises their
        /// events.
        /// </summary>
        private int _resetInProgress = 0;

        /// <summary>
        /// Both views get Project.Instance._persistentEntities as their Source in ReloadEntities;
        /// until then their View is null.
        /// </summary>
        private CollectionViewSource FilteredActorEntities { get; }
        private CollectionViewSource FilteredCameraEntities { get; }
        /// <summary>
        /// Guards _pendingActorFrames, written by EnqueueActorFrame on the thread raising "Bones"
        /// and read and cleared on the UI thread.
        /// </summary>
        private readonly object _actorFrameLock = new();
        /// <summary>
        /// Keyed by actor name, so a newer frame for an actor replaces one not yet sent: at most
        /// one frame per actor goes out per flush.
        /// </summary>
        private readonly Dictionary<string, ActorFrame> _pendingActorFrames = new();
        /// <summary>
        /// MinValue lets the first check after FPS display is switched on pass at once.
        /// </summary>
        private DateTime _lastTrackingFpsUpdate = DateTime.MinValue;
        /// <summary>
        /// The cameras and actors subscribed to, since a Reset of the views carries no OldItems.
        /// </summary>
        private readonly List<SceneEntity> _cameraEntities = new();
        /// <summary>
        /// Actors subscribed to Skeleton_PropertyChanged, kept so that a Reset of the actor view
        /// can unsubscribe them.
        /// </summary>
        private readonly List<Actor> _actors = new();

        public Tracking3DControl()
        {
            InitializeComponent();

            // Source is not set here; ReloadEntities assigns it once the page is ready.
            FilteredActorEntities = new CollectionViewSource();
            FilteredCameraEntities = new CollectionViewSource();
            // An item is accepted only if it is a SceneEntity with an Actor component; anything
            // else, including null, is filtered out.
            FilteredActorEntities.Filter += (s, e) =>
            {
                Actor actor = (e.Item as SceneEntity)?.GetComponent<Actor>();
                e.Accepted = actor != null;
            };
            FilteredCameraEntities.Filter += (s, e) =>
            {
                VideoCamera camera = (e.Item as SceneEntity)?.GetComponent<VideoCamera>();
                e.Accepted = camera != null;
            };
            Loaded += Tracking3DControl_Loaded;
            KeyDown += Tracking3DControl_KeyDown;

            // Each of these handlers queues its script through the Dispatcher instead of touching
            // the WebView directly.
            Mediator.Instance.Register("ToggleTracking", ToggleTracking);
            Mediator.Instance.Register("SendSkeleton", OnSkeleton);
            Mediator.Instance.Register("DrawLine", DrawLine);
            Mediator.Instance.Register("ToggleAvatar", ToggleAvatar);
            Mediator.Instance.Register("ToggleSkeleton", ToggleSkeleton);
            // ReloadEntities returns at once until the page is ready, and the navigation handler
            // calls it itself when it is.
            Project.InstanceChanged += ReloadEntities;
        }

        /// <summary>
        /// Scripts reach the page only once it has loaded: until then CoreWebView2 is null or the
        /// page's functions don't exist, and ReloadEntities sends the whole state when it is ready.
        /// </summary>
        private Task RunScript(string script) =>
            _webViewReady ? webView.CoreWebView2.ExecuteScriptAsync(script) : Task.CompletedTask;

        /// <summary>
        /// The mode argument is not read: each call clears the page scene with reset() and discards
        /// queued actor frames.
        /// </summary>
        private async void ToggleTracking(object mode)
        {
            // Exchange returns the old value, so a call made while another reset is running
            // returns without starting a second one.
            if (Interlocked.Exchange(ref _resetInProgress, 1) == 1) return;

            try
            {
                // InvokeAsync with an async lambda gives a Task<Task>; Unwrap waits for the lambda
                // itself, including reset(), not just its start on the UI thread.
                await Dispatcher.InvokeAsync(async () =>
                {
                    // An EnqueueActorFrame that read the flag as 0 just before it was set can
                    // still add a frame later, so the queue is cleared before reset(), after it
                    // and again below.
                    lock (_actorFrameLock)
                        _pendingActorFrames.Clear();

                    await RunScript("reset()");

                    lock (_actorFrameLock)
                        _pendingActorFrames.Clear();

                }).Task.Unwrap();

                // Short pause so enqueues already past their flag check can finish before the last
                // clear.
                await Task.Delay(50);

                lock (_actorFrameLock)
                    _pendingActorFrames.Clear();
            }
            finally
            {
                // Enqueuing resumes only after the last clear, or after reset() threw.
                Interlocked.Exchange(ref _resetInProgress, 0);
            }
        }

        /// <summary>
        /// InitializeWebView catches its own exceptions, so this async void handler only starts the
        /// setup.
        /// </summary>
        private async void Tracking3DControl_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeWebView();
        }

        /// <summary>
        /// Empties the page's actors and cameras and re-creates them from the project's persistent
        /// entities.
        /// </summary>
        private async void ReloadEntities(object sender, EventArgs e)
        {
            if (!_webViewReady)
                return;
            // Handlers come off the current views before Source is reassigned, so the rebuild
            // below isn't also replayed through the collection-change handlers; they are attached
            // to the current views at the end.
            if (FilteredCameraEntities.View != null)
                FilteredCameraEntities.View.CollectionChanged -= Cameras_CollectionChanged;
            if (FilteredActorEntities.View != null)
                FilteredActorEntities.View.CollectionChanged -= Skeletons_CollectionChanged;

            await Dispatcher.InvokeAsync(async () =>
            {
                await RunScript("removeAllActorsWrapper()");
                await RunScript("removeAllCamerasWrapper()");
                // Both views share one source list; their filters decide which entities each one
                // shows.
                FilteredCameraEntities.Source = Project.Instance._persistentEntities;
                FilteredActorEntities.Source = Project.Instance._persistentEntities;
                FilteredActorEntities.View?.Refresh();
                FilteredCameraEntities.View?.Refresh();
                foreach (SceneEntity entity in Project.Instance._persistentEntities)
                {
                    var cam = entity?.GetComponent<VideoCamera>();
                    if (cam != null)
                    {
                        // Marks the camera visible exactly when this control is not, the same rule
                        // Tracking3DControl_IsVisibleChanged applies.
                        cam.is_visible = !this.IsVisible;
                        cam.PropertyChanged += Camera_PropertyChanged;
                        _cameraEntities.Add(entity);
                        var cam_transform = entity?.GetComponent<Transform>();
                        if (cam_transform != null)
                            cam_transform.PropertyChanged += CameraTransformChanged;
                        string js = $"createVideoCameraWrapper('{cam.GUID}','{System.Web.HttpUtility.JavaScriptStringEncode(cam.CameraName)}')";
                        await RunScript(js);
                        // Pushes the current pose once right after the camera is created, since
                        // the transform handler otherwise sends a pose only when the transform
                        // changes.
                        CameraTransformChanged(cam_transform, new PropertyChangedEventArgs("Transform"));
                    }
                    var actor = entity?.GetComponent<Actor>();
                    if (actor != null && entity != null)
                    {
                        actor.PropertyChanged += Skeleton_PropertyChanged;
                        _actors.Add(actor);
                        // The index is the actor's place in the filtered actor view, not in
                        // _persistentEntities: entities [camera, actorA, actorB] give actorB the
                        // index 1.
                        var list = FilteredActorEntities.View?.Cast<SceneEntity>().ToList();
                        // continue skips only this entity's actor creation; the loop goes on with
                        // the next entity.
                        if (list == null) continue;
                        int index = list.IndexOf(entity);
                        // The JSON array text is spliced into the call as a JavaScript array
                        // literal.
                        string skel = Newtonsoft.Json.JsonConvert.SerializeObject(actor.skeleton_buffer);
                        string str = $"createActorWrapper('{System.Web.HttpUtility.JavaScriptStringEncode(actor.Name)}',{skel}, {index})";
                        await RunScript(str);
                    }
                }
                if (FilteredCameraEntities.View != null)
                    FilteredCameraEntities.View.CollectionChanged += Cameras_CollectionChanged;
                if (FilteredActorEntities.View != null)
                    FilteredActorEntities.View.CollectionChanged += Skeletons_CollectionChanged;
            });
        }

        /// <summary>
        /// The payload is an object[] of Actor and float[]; unlike "Bones" changes, it is sent as
        /// its own script instead of through the frame queue.
        /// </summary>
        private void OnSkeleton(object obj)
        {
            if (Volatile.Read(ref _resetInProgress) == 1)
                return;
            object[] arr = (object[])obj;
            Actor actor = arr[0] as Actor;
            float[] body = arr[1] as float[];
            string arrayAsString = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            string script = $"updateSkeleton('{System.Web.HttpUtility.JavaScriptStringEncode(actor.Name)}',{arrayAsString});";
            // BeginInvoke returns at once, so the caller never waits for the page; the script runs
            // later on the UI thread.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                 await RunScript(script);
            }));
        }

        /// <summary>
        /// The first six items of the object[] payload are written into the call in order.
        /// </summary>
        private void DrawLine(object o)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Invariant formatting keeps '.' as the decimal point whatever the current
                // culture, so 1.5 is written as 1.5, never 1,5.
                string call = FormattableString.Invariant($"draw_line({((object[])o)[0]}, {((object[])o)[1]}, {((object[])o)[2]}, {((object[])o)[3]}, {((object[])o)[4]}, {((object[])o)[5]}, 0xff00ff)");
                await RunScript(call);
            }));
        }

        /// <summary>
        /// The whole payload is serialized to JSON and passed as the first argument of draw_lines.
        /// </summary>
        private void DrawLines(object o)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                string conv = Newtonsoft.Json.JsonConvert.SerializeObject(o);
                string s = "draw_lines(" + conv + ", 0xff00ff)";
                await RunScript(s);
            }));
        }

        private void ClearLines(object b)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                string s = "clear_debug_lines()";
                await RunScript(s);
            }));
        }

        /// <summary>
        /// A null mode is ignored; otherwise (bool)mode prints as True or False, so the page
        /// receives the string 'True' or 'False', not a JavaScript boolean.
        /// </summary>
        private void ToggleAvatar(object mode)
        {
            if (mode != null)
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    string script = $"toggleAvatarWrapper('{(bool)mode}')";
                    await RunScript(script);
                }));
            }
        }

        /// <summary>
        /// Same shape as ToggleAvatar: the page gets 'True' or 'False' as a string.
        /// </summary>
        private void ToggleSkeleton(object mode)
        {
            if (mode != null)
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    string script = $"toggleSkeletonWrapper('{(bool)mode}')";
                    await RunScript(script);
                }));
            }
        }

        /// <summary>
        /// Mirrors the filtered actor view into the page; Move and Replace actions match no branch
        /// and change nothing.
        /// </summary>
        private async void Skeletons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    // For Remove, OldItems hold the removed entities, whose components are still
                    // reachable through GetComponent.
                    foreach (SceneEntity entity in e.OldItems)
                    {
                        var actor = entity?.GetComponent<Actor>();
                        if (actor != null)
                        {
                            actor.PropertyChanged -= Skeleton_PropertyChanged;
                            _actors.Remove(actor);
                            // Awaiting the DispatcherOperation waits only until the outer Action
                            // returns at its first await, not until the page has run the script.
                            await Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                string evalScript = $"removeActorWrapper('{System.Web.HttpUtility.JavaScriptStringEncode(actor.Name)}')";
                                await RunScript(evalScript);
                            }));
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    foreach (SceneEntity entity in e.NewItems)
                    {
                        var actor = entity?.GetComponent<Actor>();
                        if (actor != null && entity != null)
                        {
                            actor.PropertyChanged += Skeleton_PropertyChanged;
                            _actors.Add(actor);
                            // Read after the add, so the index is the new entity's position among
                            // the actors, matching what ReloadEntities would send.
                            var list = FilteredActorEntities.View.Cast<SceneEntity>().ToList();
                            int index = list.IndexOf(entity);
                            await Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                string skel = Newtonsoft.Json.JsonConvert.SerializeObject(actor.skeleton_buffer);
                                string script = $"createActorWrapper('{System.Web.HttpUtility.JavaScriptStringEncode(actor.Name)}',{skel}, {index})";

                                await RunScript(script);
                            }));
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Every actor leaves the page, so none stays subscribed.
                foreach (Actor actor in _actors)
                    actor.PropertyChanged -= Skeleton_PropertyChanged;
                // Cleared after the unsubscribe loop so no actor keeps a handler that _actors no
                // longer tracks.
                _actors.Clear();
                // The page drops every actor here; entities still in the view are not re-created
                // by this branch.
                await Dispatcher.BeginInvoke(new Action(async () =>
                {
                    string script = $"removeAllActorsWrapper()";
                    await RunScript(script);
                }));
            }
        }

        /// <summary>
        /// Not async: scripts are queued with BeginInvoke and nothing here waits for them.
        /// </summary>
        private void Cameras_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    foreach (SceneEntity entity in e.NewItems)
                    {
                        // The non-generic GetComponent with an as cast gives null when the entity
                        // has no VideoCamera.
                        VideoCamera camera = entity?.GetComponent(typeof(VideoCamera)) as VideoCamera;

                        if (camera != null)
                        {
                            camera.PropertyChanged += Camera_PropertyChanged;
                            _cameraEntities.Add(entity);
                            Transform cam_transform = entity?.GetComponent<Transform>();
                            if (cam_transform != null)
                                cam_transform.PropertyChanged += CameraTransformChanged;
                            // The pose update below is queued after this at the same dispatcher
                            // priority, so it starts after the camera's creation script has been
                            // issued.
                            Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                string script = $"createVideoCameraWrapper('{camera.GUID}','{System.Web.HttpUtility.JavaScriptStringEncode(camera.CameraName)}')";
                                await RunScript(script);
                            }));
                            // An entity added back (undo of a removal) keeps its pose, which no
                            // transform change may follow.
                            CameraTransformChanged(cam_transform, new PropertyChangedEventArgs("Transform"));
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    foreach (SceneEntity entity in e.OldItems)
                    {
                        VideoCamera camera = entity?.GetComponent(typeof(VideoCamera)) as VideoCamera;

                        if (camera != null)
                        {
                            camera.PropertyChanged -= Camera_PropertyChanged;
                            _cameraEntities.Remove(entity);
                            Transform cam_transform = entity?.GetComponent<Transform>();
                            if (cam_transform != null)
                                cam_transform.PropertyChanged -= CameraTransformChanged;
                            Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                string script = $"deleteVideoCameraWrapper('{camera.GUID}')";
                                await RunScript(script);
                            }));
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A Reset carries no OldItems: the cameras subscribed to that the view no longer
                // holds are unsubscribed and removed here.
                foreach (SceneEntity entity in _cameraEntities.Except(FilteredCameraEntities.View.Cast<SceneEntity>()).ToList())
                {
                    // Safe to change _cameraEntities inside the loop because ToList copied the
                    // difference first; enumerating Except lazily while removing from its source
                    // would throw InvalidOperationException.
                    _cameraEntities.Remove(entity);
                    VideoCamera camera = entity?.GetComponent(typeof(VideoCamera)) as VideoCamera;

                    if (camera != null)
                    {
                        camera.PropertyChanged -= Camera_PropertyChanged;
                        Transform cam_transform = entity?.GetComponent(typeof(Transform)) as Transform;
                        if (cam_transform != null)
                            cam_transform.PropertyChanged -= CameraTransformChanged;
                        Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            string script = $"deleteVideoCameraWrapper('{camera.GUID}')";
                            await RunScript(script);
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// "Bones" goes through the batched frame queue; "Tracking" sends its own script right
        /// away.
        /// </summary>
        private void Skeleton_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Bones")
            {
                var actor = sender as Actor;
                if (actor != null)
                    EnqueueActorFrame(actor);
            }

            if (e.PropertyName == "Tracking")
            {
                var actor = sender as Actor;
                if (actor != null)
                {
                    Logger.Log(MessageType.Info, $"{actor.Name} tracking changed to {actor.Tracking}");
                    Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        string script = $"toggleTrackingWrapper('{System.Web.HttpUtility.JavaScriptStringEncode(actor.Name)}','{actor.Tracking}')";
                        await RunScript(script);
                    }));
                }
            }
        }

        /// <summary>
        /// Snapshots the actor's current buffers into the pending frame for its name; the render
        /// pump sends it on the next tick.
        /// </summary>
        private void EnqueueActorFrame(Actor actor)
        {
            // Frames arriving during a ToggleTracking reset are dropped, not queued.
            if (Volatile.Read(ref _resetInProgress) == 1)
                return;

            // The name is both the dictionary key and the page's actor id, so frames for blank
            // names are not kept.
            if (string.IsNullOrWhiteSpace(actor.Name))
                return;

            // Copies, not references, so the tracker writing into its buffers after this call
            // can't change a frame already queued.
            var keypoints = new float[actor.keypoint_buffer.Length];
            var rawKeypoints = new float[actor.raw_keypoint_buffer.Length];
            Array.Copy(actor.keypoint_buffer, keypoints, keypoints.Length);
            Array.Copy(actor.raw_keypoint_buffer, rawKeypoints, rawKeypoints.Length);

            byte[]? rigBytes = null;
            // With no ikRig, RigBytes stays null and the flush sends no receiveByteArray call for
            // this actor.
            if (actor.ikRig != null)
            {
                // The copy is made while holding actor._sendLock, so other code locking it can't
                // run its locked section during the copy.
                lock (actor._sendLock)
                {
                    rigBytes = new byte[actor.ikRig.Length];
                    Array.Copy(actor.ikRig, rigBytes, rigBytes.Length);
                }
            }

            lock (_actorFrameLock)
            {
                // This path carries only keypoints, so SkeletonJoints of an unsent frame for the
                // same name are carried over instead of being lost when the frame is replaced.
                float[]? skeletonJoints =
                    _pendingActorFrames.TryGetValue(actor.Name, out ActorFrame? existingFrame)
                        ? existingFrame.SkeletonJoints
                        : null;

                // Two "Bones" events for actor A before a tick leave one frame, with the second
                // event's keypoints.
                _pendingActorFrames[actor.Name] = new ActorFrame(
                    actor.Name,
                    keypoints,
                    rawKeypoints,
                    rigBytes,
                    skeletonJoints);
            }
        }

        /// <summary>
        /// Calling again after the timer exists does nothing, so repeated navigations never add a
        /// second pump.
        /// </summary>
        private void StartRenderPump()
        {
            if (_renderPump != null)
                return;

            // Render priority puts ticks ahead of Input and Background work in the dispatcher
            // queue.
            _renderPump = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
            {
                Interval = RenderPumpInterval
            };
            _renderPump.Tick += FlushActorUpdates;
            _renderPump.Start();
        }

        /// <summary>
        /// Runs on the UI thread each tick and turns all pending frames, plus the FPS text when
        /// due, into a single script.
        /// </summary>
        private async void FlushActorUpdates(object? sender, EventArgs e)
        {
            if (!_webViewReady || webView.CoreWebView2 == null)
                return;

            Dictionary<string, ActorFrame> batch;
            lock (_actorFrameLock)
            {
                // Returns with the lock held briefly when nothing is pending and FPS display is
                // off.
                if (_pendingActorFrames.Count == 0 && !_show_tracking_fps)
                    return;

                // Copying and clearing under the lock lets enqueuers carry on while the script is
                // built outside it.
                batch = new Dictionary<string, ActorFrame>(_pendingActorFrames);
                _pendingActorFrames.Clear();
            }

            // With FPS on, a tick 240 ms after the last update sends no FPS; one at 256 ms sends
            // it and restarts the interval.
            bool emitTrackingFps =
                _show_tracking_fps &&
                (DateTime.UtcNow - _lastTrackingFpsUpdate) >= TrackingFpsInterval;

            if (emitTrackingFps)
                _lastTrackingFpsUpdate = DateTime.UtcNow;

            // Covers FPS on but not yet due with no frames pending: nothing is sent.
            if (batch.Count == 0 && !emitTrackingFps)
                return;

            var scriptBuilder = new StringBuilder();
            // Wrapping every call in one function expression sends the whole batch as a single
            // ExecuteScriptAsync; two actors give two updateActorWrapper calls, optional rig and
            // skeleton calls, and at most one updateTrackingFps.
            scriptBuilder.Append("(function(){");

            foreach (var frame in batch.Values)
            {
                string encodedName = System.Web.HttpUtility.JavaScriptStringEncode(frame.Name);
                string keypointsJson = Newtonsoft.Json.JsonConvert.SerializeObject(frame.Keypoints);
                string rawKeypointsJson = Newtonsoft.Json.JsonConvert.SerializeObject(frame.RawKeypoints);
                scriptBuilder.Append($"updateActorWrapper('{encodedName}',{keypointsJson},{rawKeypointsJson});");

                if (frame.RigBytes != null)
                {
                    // The rig bytes travel as a quoted Base64 string.
                    string b64 = Convert.ToBase64String(frame.RigBytes);
                    string b64Escaped = System.Web.HttpUtility.JavaScriptStringEncode(b64);
                    scriptBuilder.Append($"receiveByteArray('{b64Escaped}');");
                }
                if (frame.SkeletonJoints != null)
                {
                    string jointsJson = Newtonsoft.Json.JsonConvert.SerializeObject(frame.SkeletonJoints);
                    scriptBuilder.Append($"updateSkeleton('{encodedName}',{jointsJson});");
                }
            }

            if (emitTrackingFps)
                scriptBuilder.Append($"updateTrackingFps('{CameraFeedView.fps.ToString("0.00")}');");

            scriptBuilder.Append("})();");

            // The handler returns at this await, so a later tick can build and send its batch
            // before this one finishes.
            await webView.CoreWebView2.ExecuteScriptAsync(scriptBuilder.ToString());
        }

        /// <summary>
        /// Any Transform property change, or a direct call with a null sender, lands here; the
        /// property name is not checked and the full pose is sent.
        /// </summary>
        private void CameraTransformChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null sender or a transform with no owner sends nothing.
            SceneEntity? entity = (sender as Transform)?.Owner;
            if (entity != null)
            {
                VideoCamera? updatedCamera = entity?.GetComponent<VideoCamera>();
                Transform? transform = entity?.GetComponent<Transform>();
                if (updatedCamera != null)
                {
                    Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        // Position and quaternion X, Y, Z, W go out as quoted strings, with '.'
                        // decimals kept by Invariant formatting, followed by the camera GUID.
                        string script = FormattableString.Invariant($"updateVideoCameraTransformWrapper('{transform?.PosX}', '{transform?.PosY}', '{transform?.PosZ}','{transform?.Quat.X}', '{transform?.Quat.Y}', '{transform?.Quat.Z}','{transform?.Quat.W}','{updatedCamera.GUID}')");
                        await RunScript(script);
                    }));
                }
            }
        }

        /// <summary>
        /// Only "VideoData" changes are forwarded; every other camera property is ignored here.
        /// </summary>
        private void Camera_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "VideoData")
            {
                VideoCamera updatedCamera = sender as VideoCamera;
                if (updatedCamera != null)
                {
                    Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        // Read when the action runs, so the frame sent is the latest at that
                        // moment, and a null one sends nothing.
                        if (updatedCamera.VideoData != null)
                        {
                            // Sent as a JPEG data URL that the page can use directly as an image
                            // source.
                            string b64 = Convert.ToBase64String(updatedCamera.VideoData);
                            string b64Escaped = System.Web.HttpUtility.JavaScriptStringEncode(b64);
                            string script = $"updateVideoCameraWrapper('data:image/jpeg;base64,{b64Escaped}', '{updatedCamera.GUID}')";
                            await RunScript(script);
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Creates the WebView2 environment, serves the page from embedded resources and navigates
        /// to it; any exception is only logged.
        /// </summary>
        private async Task InitializeWebView()
        {
            string additionalWebView2Arguments = "--force_high_performance_gpu --disable-web-security --allow-file-access-from-files --allow-file-access";
            // The browser profile lives under the user's local application data folder.
            var userdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalvaVo", "WebView2Cache");
            var options = new CoreWebView2EnvironmentOptions(additionalWebView2Arguments);

            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(options: options, userDataFolder: userdata);
                await webView.EnsureCoreWebView2Async(environment);
                webView.CoreWebView2.CookieManager.DeleteAllCookies();
                if (webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Settings.IsScriptEnabled = true;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    webView.CoreWebView2.AddWebResourceRequestedFilter("https://calvavo/*", CoreWebView2WebResourceContext.All);
                    // Maps a file extension to the header string passed as the response's headers.
                    var MIME = new Dictionary<string, string>()
                    {
                        { ".js",   "Content-Type: application/javascript; charset=utf-8" },
                        { ".html", "Content-Type: text/html" },
                        { ".png",  "Content-Type: image/png" },
                        { ".ico",  "Content-Type: image/ico" },
                        { ".glb",  "Content-Type: application/octet-stream" },
                        { ".json", "Content-Type: application/json" },
                        { ".hdr",  "Content-Type: image/hdr" },
                        { ".glsl", "Content-Type: application/javascript; charset=utf-8" }
                    };

                    webView.CoreWebView2.WebResourceRequested += (object sender, CoreWebView2WebResourceRequestedEventArgs args) =>
                    {
                        string prefix = ".";
                        var t = args.Request.Uri.Split(".");
                        string extension = prefix + t[t.Length - 1];
                        // AbsolutePath drops scheme and host, so the same URI gives "/js/app.js".
                        var relativePath = new Uri(args.Request.Uri).AbsolutePath;
                        // URL path slashes become dots in GetEmbeddedResource, so "/js/app.js"
                        // looks up "CalvaVo.WebView.Tracking3DView.js.app.js".
                        var embedded_resource = GetEmbeddedResource("CalvaVo/WebView/Tracking3DView" + relativePath);
                        // A missing resource gets a 404 response with no body.
                        if (embedded_resource != null)
                            args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(embedded_resource, 200, "OK", MIME[extension]);
                        else
                            args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "NotFound", "");
                    };
                    webView.CoreWebView2.WebResourceResponseReceived += (object sender, CoreWebView2WebResourceResponseReceivedEventArgs args) =>
                    {
                    };
                    // The render pump, the project's entities and the "WebViewInitialized"
                    // notification wait for a successful navigation; on failure only an error is
                    // logged and no frames are ever flushed.
                    webView.CoreWebView2.NavigationCompleted += (object s, CoreWebView2NavigationCompletedEventArgs e) =>
                    {
                        // Only a successful navigation makes the page usable; the steps below are
                        // ordered so RunScript works before ReloadEntities sends the entities.
                        if (e.IsSuccess)
                        {
                            Logger.Log(MessageType.Info, "3D View initialized successfully.");
                            _webViewReady = true;
                            StartRenderPump();
                            ReloadEntities(this, EventArgs.Empty);
                            Mediator.Instance.Notify("WebViewInitialized");
                        }
                        else
                        {
                            Logger.Log(MessageType.Error, $"3D View initialized failed with error code: {e.WebErrorStatus}.");
                        }
                    };
                    // This request also goes through the WebResourceRequested handler above.
                    webView.CoreWebView2.Navigate("https://calvavo/index.html");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(MessageType.Error, "WebView2 initialization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces every '/' with '.' to form the manifest resource name;
        /// GetManifestResourceStream returns null when no resource has that name.
        /// </summary>
        private Stream GetEmbeddedResource(string resourceName)
        {
            // Gets the Assembly that contains the embedded resource
            var asm = System.Reflection.Assembly.GetExecutingAssembly();

            // Gets the embedded resource (remember to give the full path for where the embedded resource is)
            return asm.GetManifestResourceStream(resourceName.Replace("/", "."));
        }

        /// <summary>
        /// Sets each camera's is_visible to the opposite of this control's new visibility; returns
        /// early when there is no project or entity list.
        /// </summary>
        private void Tracking3DControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Project.Instance == null)
                return;
            if (Project.Instance._persistentEntities == null)
                return;
            if ((bool)e.NewValue == true)
            {
                foreach (SceneEntity entity in Project.Instance._persistentEntities)
                {
                    var cam = entity.GetComponent<VideoCamera>();
                    if (cam == null)
                        continue;
                    cam.is_visible = false;
                }
            }
            else
            {
                foreach (SceneEntity entity in Project.Instance._persistentEntities)
                {
                    var cam = entity.GetComponent<VideoCamera>();
                    if (cam == null)
                        continue;
                    cam.is_visible = true;
                };
            }
        }
        /// <summary>
        /// F2 switches the FPS readout; on switching off, 0.0 is sent once because the pump stops
        /// sending updateTrackingFps.
        /// </summary>
        private void Tracking3DControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F2)
            {
                _show_tracking_fps = !_show_tracking_fps;
                Logger.Log(MessageType.Info, $"KeyDown F2 ({_show_tracking_fps})");
                if(_show_tracking_fps == false)
                    Dispatcher.BeginInvoke(async () =>
                    {
                        await RunScript($"updateTrackingFps(0.0)");
                    });
            }
        }

        /// <summary>
        /// One queued snapshot per actor name; every member is set at construction and only
        /// SkeletonJoints has a setter.
        /// </summary>
        private sealed class ActorFrame
        {
            public ActorFrame(string name, float[] keypoints, float[] raw_keypoints, byte[]? rigBytes, float[]? skeletonJoints)
            {
                Name = name;
                Keypoints = keypoints;
                RawKeypoints = raw_keypoints;
                RigBytes = rigBytes;
                SkeletonJoints = skeletonJoints;
            }

            public string Name { get; }
            public float[] Keypoints { get; }
            public float[] RawKeypoints { get; }
            public byte[]? RigBytes { get; }
            public float[]? SkeletonJoints { get; set; }
        }
    }
}
