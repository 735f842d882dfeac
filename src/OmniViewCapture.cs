/*
 * Wraps a native motion-capture library that is loaded at run time. Load reads the library name
 * from the project settings, binds the library's exported functions and creates one processor
 * handle. Configure or ConfigureAndOptimizeModels then build a JSON configuration on a background
 * task, pass it to that processor and set Ready from the result. ProcessFrames and ResetIDs drive
 * the processor and read the actor data it fills. Unload clears Ready and disposes, which destroys
 * the processor before freeing the library. A lock shared by the configure tasks and Dispose keeps
 * the handle and the library alive while a configuration call runs.
 */
using Newtonsoft.Json;
using CalvaVo.DllImports;
using CalvaVo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CalvaVo
{
    public class OmniViewCapture : Plugin, IDisposable
    {
        /// <summary>
        /// Native handle returned by CreateProcessor, where zero means no processor. Every native
        /// call here checks it first, and Dispose sets it back to zero after destroying it.
        /// </summary>
        IntPtr processorInstance = IntPtr.Zero;
        /// <summary>
        /// Actor buffer that the native Process call writes into by reference. Load replaces it
        /// with a new instance, and ResetIDs edits its skeletons in place.
        /// </summary>
        Actors actors;
        /// <summary>
        /// Held by the background configure tasks while they use the processor and by Dispose,
        /// so Unload never destroys a processor or frees its library under them.
        /// </summary>
        private readonly object _processorLock = new();

        private bool _ready;
        public bool Ready
        {
            // Stores the flag first, then raises the change and asks WPF commands to requery on
            // the UI thread. Invoke is synchronous, so a background task that sets this waits
            // until the dispatcher has run it. Without a current Application the value is still
            // stored, but no change is raised.
            set
            {
                _ready = value;
                System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
                {
                    OnPropertyChanged(nameof(Ready));
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }));
            }
            get
            {
                return _ready;
            }
        }
        /// <summary>
        /// Library name passed to LoadLibrary. LoadPluginFunctions overwrites it from the settings,
        /// and Configure compares it against the playback name.
        /// </summary>
        string pluginName = "OmniViewModule";

        /// <summary>
        /// Bound by LoadPluginFunctions from the library's exports and null until then. Once the
        /// library loads, OptimizeModels is the only one allowed to stay null, so
        /// ConfigureAndOptimizeModels checks it before use.
        /// </summary>
        private CreateProcessorDelegate CreateProcessor = null;
        private DestroyProcessorDelegate DestroyProcessor = null;
        public UnreadyModelsDelegate UnreadyModels = null;
        public OptimizeModelsDelegate OptimizeModels = null;
        public InitializeDelegate Initialize = null;
        public ProcessDelegate Process = null;
        private ResetDelegate Reset = null;

        public OmniViewCapture()
        {
        }

        /// <summary>
        /// Resolves the library name, loads the library and binds seven exports. If the library
        /// cannot be loaded, this returns silently with every delegate left null. If it loads but
        /// lacks a required export, it is freed again and an exception reaches the caller of Load.
        /// </summary>
        private void LoadPluginFunctions()
        {
            string name = "OmniViewModule";
            try
            {
                // Any null along this chain, or a missing key in an indexer (which throws and is
                // only logged), keeps the default name assigned above.
                name = Project.Instance?.settings?.Categories?["Motion Capture"]?["OmniView"]?.Properties?["Plugin"]?.Value?.ToString() ?? name;
            }
            catch (JsonException ex)
            {
                // Handle JSON parsing error
                Logger.Log(MessageType.Error, "Error parsing JSON: " + ex.Message );
            }
            catch (Exception ex)
            {
                // Handle other potential errors
                Logger.Log(MessageType.Error, "An error occurred: " + ex.Message);
            }
            pluginName = name;
            // hModule is the inherited field that Unload and Dispose test to decide whether a
            // library is loaded.
            hModule = Interop.LoadLibrary(pluginName);

            if (hModule == IntPtr.Zero)
            {
                return;
            }

            CreateProcessor = Interop.GetDelegate<CreateProcessorDelegate>(hModule, "CreateProcessor");
            DestroyProcessor = Interop.GetDelegate<DestroyProcessorDelegate>(hModule, "DestroyProcessor");
            UnreadyModels = Interop.GetDelegate<UnreadyModelsDelegate>(hModule, "UnreadyModels");
            OptimizeModels = Interop.GetDelegate<OptimizeModelsDelegate>(hModule, "OptimizeModels");
            Initialize = Interop.GetDelegate<InitializeDelegate>(hModule, "Initialize");
            Process = Interop.GetDelegate<ProcessDelegate>(hModule, "Process");
            Reset = Interop.GetDelegate<ResetDelegate>(hModule, "Reset");

            if (CreateProcessor == null || DestroyProcessor == null || UnreadyModels == null || Initialize == null || Process == null || Reset == null)
            {
                Interop.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
                throw new Exception("Failed to find required functions in plugin: " + pluginName);
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// DestroyProcessor runs before FreeLibrary because it is code inside that library. Taking
        /// the lock makes Dispose wait for a configure task that is still inside a native call.
        /// With disposing false, as from the finalizer, neither the processor nor the library is
        /// released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_processorLock)
                {
                    if (processorInstance != IntPtr.Zero)
                    {
                        if (DestroyProcessor != null)
                        {
                            DestroyProcessor(processorInstance);
                        }
                        processorInstance = IntPtr.Zero;
                    }

                    // The library is freed also when CreateProcessor returned zero.
                    if (hModule != IntPtr.Zero)
                    {
                        Interop.FreeLibrary(hModule);
                        hModule = IntPtr.Zero;
                    }
                }
            }
        }

        ~OmniViewCapture()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs one native pass over the given cameras, frame getters and calibration; the library
        /// may update flags and the actor buffer by reference. Returns null only when no processor
        /// exists. If the Process export is missing, the current buffer comes back unchanged.
        /// </summary>
        public Actors? ProcessFrames(int numCameras, IntPtr cameras, IntPtr frameGetters, CalibrationDataStruct[] calib, ref ProcessorFlags flags)
        {
            if (processorInstance != IntPtr.Zero)
            {
                if (Process != null)
                {
                    Process(processorInstance, numCameras, cameras, frameGetters, calib, ref flags, ref actors);
                }
                return actors;
            }
            return null;
        }
        /// <summary>
        /// Both configure paths call this with _processorLock held. It asks the library how many
        /// models in the JSON still need preparing. A positive count queues a warning dialog and a
        /// 60-second toast asynchronously on the UI thread, so the native Initialize call is not
        /// held up. Returns Initialize's result, or false when there is no processor or no
        /// Initialize export.
        /// </summary>
        private bool ConfigureInternal(string json_config)
        {
            int unready = 0;
            if (UnreadyModels != null && processorInstance != IntPtr.Zero)
            {
                unready = UnreadyModels(processorInstance, json_config);
            }

            if (unready > 0)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    NeoMessageBox Popup = new(Properties.Resources.model_optimization, Properties.Resources.optimizing, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

                    Utilities.Controls.ToastNotificationData toast = new()
                    {
                        Title = Properties.Resources.optimizing,
                        Message = Properties.Resources.model_optimization,
                        Duration = 60,
                        ToastType = Utilities.Controls.ToastType.Warning,
                        IconSource = "Alert",
                    };
                    Mediator.Instance.Notify("ShowToastNotification", toast);

                }));
            }

            if (processorInstance != IntPtr.Zero)
            {
                if (Initialize != null)
                {
                    bool ok = Initialize(processorInstance, json_config);
                    // The ready toast appears only when the warning was shown earlier; an
                    // Initialize with every model already prepared stays silent.
                    if (ok && unready > 0)
                    {
                        Utilities.Controls.ToastNotificationData toast = new()
                        {
                            Title = Properties.Resources.optimizing,
                            Message = "Omni View plugin " + pluginName + " ready!",
                            Duration = 10,
                            ToastType = Utilities.Controls.ToastType.Info,
                        };
                        Mediator.Instance.Notify("ShowToastNotification", toast);
                    }

                    return ok;
                }
                else return false;
            }
            else return false;
        }
        /// <summary>
        /// Clears the native tracking identities, then sets tracking_state to 0 on each skeleton in
        /// the managed buffer. A null skeleton array is skipped.
        /// </summary>
        public void ResetIDs()
        {
            if (processorInstance != IntPtr.Zero && Reset != null)
            {
                Reset(processorInstance);
            }
            if (actors.skeletons != null)
            {
                for (int i = 0; i < actors.skeletons.Length; i++)
                {
                    actors.skeletons[i].tracking_state = 0;
                }
            }
        }
        /// <summary>
        /// Returns the buffer's own skeleton array, not a copy.
        /// </summary>
        public Skeleton[] GetSkeletons()
        {
            return actors.skeletons;
        }
        /// <summary>
        /// Returns true even when the library could not be loaded. processorInstance then stays
        /// zero, which every other method here treats as having no processor. An exception for a
        /// missing export propagates to the caller.
        /// </summary>
        public override bool Load()
        {
            LoadPluginFunctions();

            if (CreateProcessor != null)
            {
                processorInstance = CreateProcessor();
            }
            actors = new();
            return true;
        }

        /// <summary>
        /// Tracking is switched off only while a library is loaded, and Ready is cleared before the
        /// handles are released.
        /// </summary>
        public override void Unload()
        {
            if (hModule != IntPtr.Zero)
            {
                Mediator.Instance.Notify("ToggleTracking",false);
            }
            Ready = false;
            Dispose();
        }
        /// <summary>
        /// Returns true at once. The real outcome arrives later through Ready, which keeps its old
        /// value if the task throws. The output directory is created on the calling thread before
        /// the task starts.
        /// </summary>
        public override bool Configure(String config = null)
        {
            string outputPath = Environment.ExpandEnvironmentVariables(Project.Instance?.settings?.Categories?["Motion Capture"]?["OmniView"]?.Properties["Output"]?.Value?.ToString());
            System.IO.Directory.CreateDirectory(outputPath);
            // Configure the plugin with the optimized models in a background task
            _ = Task.Run(() =>
            {
                // Prepare data for JSON configuration
                Dictionary<string, object> configData = new()
                {
                    { "models", Project.Instance?.settings?.Categories?["Motion Capture"]?["OmniView"]?.Properties["Models"]?.Value },
                    { "output", outputPath }
                };
                // The playback library also receives a fixed recording path under model_folder.
                if (pluginName == "OmniViewPlayback")
                {
                    configData.Add("model_folder", "../../packages/recording/output.bin");
                }

                List<IntPtr> pointerToFree = new();
                try
                {
                    // Each model name becomes its own key holding [address, size] of the loaded
                    // bytes, for example "pose": [address, 1048576]. Duplicate names in the list
                    // make Add throw, which is logged below, and Ready is not set.
                    if (Project.Instance?.settings.Categories?["Motion Capture"]?["OmniView"]?.Properties["Models"].Value is Newtonsoft.Json.Linq.JArray jArray)
                    {
                        // Convert JArray to List<string>

                        foreach (var model in jArray.ToObject<List<string>>())
                        {
                            // Load models resources and stores their address in the config
                            // dictionnary
                            IntPtr model_ptr = ResourceLoader.LoadResource("Models/" + model + ".onnx", out int modelSize);
                            // Each pointer is recorded right after loading, so the finally block
                            // frees it even if a later step throws. The model bytes therefore stay
                            // allocated only until the task finishes.
                            pointerToFree.Add(model_ptr);
                            configData.Add(model, new long[2] { model_ptr.ToInt64(), modelSize });
                        }
                    }

                    if (Project.Instance?.settings.Categories["Motion Capture"]["OmniView"] != null)
                    {
                        configData.Add("variant", Project.Instance.settings.Categories["Motion Capture"]["OmniView"].Properties["Variant"].Value);
                        // AutoRoom is compared with the text False, so room bounds are added only
                        // when that setting is explicitly off. The room is centred on the origin
                        // in x and y and has only an upper z bound. For example, width 4, depth 6
                        // and height 3 give room_min_x -2, room_max_x 2, room_min_y -3, room_max_y
                        // 3 and room_max_z 3. float.Parse uses the current culture, and a value it
                        // cannot parse throws, which is logged.
                        if (Project.Instance.settings.Categories["Motion Capture"]["OmniView"].Properties["AutoRoom"].Value.ToString() == "False")
                        {
                            float sizeX = float.Parse(Project.Instance.settings.Categories["Motion Capture"]["OmniView"].Properties["RoomWidth"].Value.ToString());
                            float sizeY = float.Parse(Project.Instance.settings.Categories["Motion Capture"]["OmniView"].Properties["RoomDepth"].Value.ToString());
                            float sizeZ = float.Parse(Project.Instance.settings.Categories["Motion Capture"]["OmniView"].Properties["RoomHeight"].Value.ToString());
                            configData.Add("room_min_x", -sizeX/2);
                            configData.Add("room_max_x", sizeX/2);
                            configData.Add("room_min_y", -sizeY/2);
                            configData.Add("room_max_y", sizeY/2);
                            configData.Add("room_max_z", sizeZ);
                            configData.Add("voxel_size", Project.Instance.settings.Categories["Motion Capture"]["OmniView"].Properties["Voxel"].Value);
                        }
                    }

                    // Serialize the JSON configuration
                    string jsonConfig = JsonConvert.SerializeObject(configData);

                    // Configure the plugin with the optimized models
                    bool ok;
                    // Ready is set after the lock is released, so the UI-thread wait in its setter
                    // does not hold up a Dispose.
                    lock (_processorLock)
                        ok = ConfigureInternal(jsonConfig);
                    Ready = ok;
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageType.Error, "OmniView configuration failed: " + ex.Message);
                }
                finally
                {
                    // Clean up allocated memory for models
                    foreach (IntPtr ptr in pointerToFree)
                    {
                        // Runs after both success and failure, so each loaded model buffer is
                        // released once.
                        Marshal.FreeHGlobal(ptr);
                    }
                }
            });

            return true;
        }

        /// <summary>
        /// Configures the OmniView plugin and optimizes its models.
        /// </summary>
        /// <param name="numCameras">Number of cameras to optimize the models for.</param>
        /// <param name="numActors">Maximum number of actors to optimize the models for.</param>
        public void ConfigureAndOptimizeModels(int numCameras, int numActors)
        {
            // Settings are read, the output directory is created and the base dictionary is built
            // on the calling thread. If the OmniView category is missing, this returns before
            // anything starts and leaves Ready unchanged.
            Setting? omniViewSettings = Project.Instance?.settings?.Categories?["Motion Capture"]?["OmniView"];
            if (omniViewSettings == null) return;
            
            // Configure and optimize the plugin in a background task
            string outputPath = Environment.ExpandEnvironmentVariables(omniViewSettings.Properties["Output"]?.Value?.ToString());
            System.IO.Directory.CreateDirectory(outputPath);
            // Prepare data for JSON configuration
            Dictionary<String, object> configData = new()
            {
                { "models", omniViewSettings.Properties["Models"]?.Value },
                { "output", outputPath }
            };
            
            _ = Task.Run(() =>
            {
                // Without the OptimizeModels export or a processor nothing is optimized or
                // configured, and Ready keeps its previous value.
                if (OptimizeModels == null || processorInstance == IntPtr.Zero) return;

                List<IntPtr> pointerToFree = [];
                try
                {
                    // Loads models as Configure does, adding keys to the dictionary captured from
                    // the calling thread. No variant or room keys are added on this path.
                    if (omniViewSettings.Properties["Models"].Value is Newtonsoft.Json.Linq.JArray jArray)
                    {
                        // Convert JArray to List<string>
                        
                        foreach (var model in jArray.ToObject<List<string>>())
                        {
                            // Load models resources and stores their address in the config
                            // dictionnary
                            IntPtr model_ptr = ResourceLoader.LoadResource("Models/" + model + ".onnx", out int modelSize);
                            pointerToFree.Add(model_ptr);
                            configData.Add(model, new long[2] { model_ptr.ToInt64(), modelSize });
                        }
                    }
                    // Serialize the JSON configuration
                    string jsonConfig = JsonConvert.SerializeObject(configData);

                    // Display pop-up notification
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        NeoMessageBox Popup = new(Properties.Resources.model_optimization, Properties.Resources.optimizing, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

                        Utilities.Controls.ToastNotificationData toast = new()
                        {
                            Title = Properties.Resources.optimizing,
                            Message = Properties.Resources.model_optimization,
                            Duration = 60,
                            ToastType = Utilities.Controls.ToastType.Warning,
                            IconSource = "Alert",
                        };
                        Mediator.Instance.Notify("ShowToastNotification", toast);
                    }));

                    // A single lock hold covers both native steps, so Dispose cannot run between
                    // optimizing and initializing.
                    bool ok;
                    lock (_processorLock)
                    {
                        // Optimize models; an Unload since the check above leaves no processor
                        if (processorInstance != IntPtr.Zero)
                            OptimizeModels(processorInstance, jsonConfig, numCameras, numActors);

                        // Configure the plugin with the optimized models
                        ok = ConfigureInternal(jsonConfig);
                    }
                    Ready = ok;
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageType.Error, "OmniView optimization failed: " + ex.Message);
                }
                finally
                {
                    // Clean up allocated memory for models
                    foreach (IntPtr ptr in pointerToFree)
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
            });
        }
        /// <summary>
        /// Signatures of the library's exports. String parameters are marshalled as null-terminated
        /// ANSI text, and a bool return uses the default four-byte Win32 BOOL.
        /// </summary>
        private delegate IntPtr CreateProcessorDelegate();
        private delegate void DestroyProcessorDelegate(IntPtr processor);
        public delegate int UnreadyModelsDelegate(IntPtr processor, [MarshalAs(UnmanagedType.LPStr)] string config);
        public delegate bool InitializeDelegate(IntPtr processor, [MarshalAs(UnmanagedType.LPStr)] string config);
        public delegate void OptimizeModelsDelegate(IntPtr processor, [MarshalAs(UnmanagedType.LPStr)] string config, int numCameras, int numActors);
        /// <summary>
        /// calib is passed as a pointer to its first element. flags and actors are passed by
        /// reference so the library can write results back into them.
        /// </summary>
        public delegate void ProcessDelegate(IntPtr processor, int numCameras, IntPtr cameras, IntPtr frameGetters, CalibrationDataStruct[] calib, ref ProcessorFlags flags, ref Actors actors);
        private delegate void ResetDelegate(IntPtr processor);
    }
}
