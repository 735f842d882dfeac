/*
 * Holds the current editor project: its name, file path, persistent scene entities, settings and
 * plugins, plus the undo/redo history and the commands bound by the UI. Every constructed Project
 * becomes the static Instance, including one that Newtonsoft.Json builds through the constructor
 * during Load, and the static UndoRedo always reads that instance's history. Load parses a file
 * and refuses it if any "$type" names a type outside an allowed set. Otherwise it deserializes the
 * file and runs InitPlugins, which adds the built-in manager entities, checks the license,
 * registers mediator handlers and loads plugins in parallel. License quotas then trim extra
 * cameras and actors. Unload reverses these steps, and a shared semaphore keeps plugin loading and
 * unloading from overlapping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using CalvaVo.Components;
using CalvaVo.Utilities;
using CalvaVo.Utilities.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace CalvaVo
{
    /// <summary>
    /// Opt-in serialization: only members marked with JsonProperty are written to or read from the
    /// project file.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class Project : ViewModelBase
    {
        /// <summary>
        /// True whenever Application.Current is null or is not the App type.
        /// </summary>
        private static readonly bool IsDesigner = !(Application.Current is App);

        public bool Tracking { get; set; }
        /// <summary>
        /// Handler for the "ToggleTracking" mediator message; a null payload is ignored, and any
        /// non-bool payload makes the cast throw.
        /// </summary>
        private void ToggleTracking(object mode)
        {
            if (mode == null)
                return;
            Tracking = (bool)mode;
        }

        /// <summary>
        /// Read from the executing assembly; the property is null when the assembly name carries no
        /// version.
        /// </summary>
        [JsonProperty]
        public static string Version => Assembly.GetExecutingAssembly().GetName()?.Version?.ToString();

        private string _name = "Untitled Project";
        [JsonProperty("Name")]
        public string Name
        {
            get => _name;

            // The setter also raises Title, because Title embeds Name.
            private set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Title));
            }
        }
        
        /// <summary>
        /// For example, a project named "Demo" with unsaved changes shows as "CalvaVo \t Demo*".
        /// </summary>
        public string Title =>
           $"CalvaVo \t {Name}{(UndoRedo.Dirty ? "*" : "")}";

        [JsonProperty] public string Path { get; private set; } = "";

        public ICommand AddPersistentEntityCommand { get; private set; }

        public ICommand RemovePersistentEntityCommand { get; private set; }

        public ICommand UndoCommand { get; private set; }
        public ICommand RedoCommand { get; private set; }

        public ICommand SaveCommand { get; private set; }

        /// <summary>
        /// Stored under the key "PersistentEntities"; the Add and Remove methods and commands below
        /// keep it in step with component activation.
        /// </summary>
        [JsonProperty("PersistentEntities")]
        public readonly ObservableCollection<SceneEntity> _persistentEntities = new ObservableCollection<SceneEntity>();

        [JsonProperty("ProjectSettings")]
        public ProjectSettings settings = new ProjectSettings();

        //! --> Plugins
        [JsonProperty("Plugins")]
        private readonly ObservableCollection<Plugin> _plugins = new ObservableCollection<Plugin>();
        /// <summary>
        /// Static and shared by every Project, with one slot, so InitPlugins, DisablePlugins and
        /// the unload branch of TogglePlugin run one at a time even across a project switch.
        /// </summary>
        private static readonly SemaphoreSlim pluginsSemaphore = new SemaphoreSlim(1, 1);

        public static event EventHandler InstanceChanged;

        /// <summary>
        /// Created at type initialization, so Instance is never null before the first real project
        /// is made.
        /// </summary>
        private static Project _instance = new Project("", "");

        public static Project Instance
        {
            get => _instance;
            private set
            {
                _instance = value;
            }
        }

        private UndoRedo _UndoRedo { get; } = new UndoRedo();

        /// <summary>
        /// Always resolves through the current Instance, so after a new project is built this
        /// points at the new project's history.
        /// </summary>
        public static UndoRedo UndoRedo => Instance._UndoRedo;

        public Project(string name, string path)
        {
            Name = name;
            Path = path;
            // Must come before the subscription below, because UndoRedo reads Instance; with this
            // order the handler attaches to this project's own history.
            Instance = this;

            SetCommands();
            UndoRedo.PropertyChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(Title));
            };
        }

        /// <summary>
        /// Runs entirely under pluginsSemaphore, so a concurrent DisablePlugins or plugin unload
        /// waits until initialization ends.
        /// </summary>
        public async Task InitPlugins()
        {
            Logger.Log(MessageType.Info, "InitPlugins");

            await pluginsSemaphore.WaitAsync();
            try
            {
                //Init Private Persistent objects


                if (this.GetComponent<TakeRecorder>() == null)
                {
                    // Each built-in manager gets its own persistent entity, and only when no
                    // persistent entity already carries that component, so a loaded project that
                    // saved one keeps it instead of getting a duplicate.
                    SceneEntity takeRecordedEntity = new SceneEntity() { Name = "TakeRecordedEntity" };
                    TakeRecorder takeRecorder = new TakeRecorder(takeRecordedEntity);
                    takeRecordedEntity.AddComponent(takeRecorder);
                    _persistentEntities?.Add(takeRecordedEntity);
                }


                if (this.GetComponent<SoundMixer>() == null)
                {
                    SceneEntity entity = new SceneEntity() { Name = "SoundMixerEntity" };
                    SoundMixer soundMixer = new SoundMixer(entity);
                    entity.AddComponent(soundMixer);
                    _persistentEntities?.Add(entity);
                }

                if (this.GetComponent<GameControllerManager>() == null)
                {
                    SceneEntity entity = new SceneEntity() { Name = "GameControllerManagerEntity" };
                    GameControllerManager gameControllerManager = new GameControllerManager(entity);
                    entity.AddComponent(gameControllerManager);
                    _persistentEntities?.Add(entity);
                }


                if (this.GetComponent<CameraManager>() == null)
                {
                    SceneEntity entity = new SceneEntity() { Name = "CameraManagerEntity" };
                    CameraManager cameraManager = new CameraManager(entity);
                    entity.AddComponent(cameraManager);
                    _persistentEntities?.Add(entity);
                }

                // Raised after the built-in entities exist, so listeners can already find them
                // through Instance.
                OnInstanceChanged();

                // A failed license check does not stop initialization; it only shows an error
                // toast for 60 seconds, posted to the UI thread through the dispatcher.
                var checkCloudLicense = await LicenseModuleImport.Instance.checkCloudLicense();
                if (checkCloudLicense)
                {
                    LicenseModuleImport.Instance.GetQuotas();
                }
                else
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        string errorMessage = LicenseModuleImport.Instance.GetLastError();
                        ToastNotificationData data = new ToastNotificationData()
                        {
                            Title = "License",
                            Message = errorMessage,
                            Duration = 60,
                            ToastType = ToastType.Error
                        };
                        Mediator.Instance.Notify("ShowToastNotification", data);
                    });
                }

                settings.Load();
                // Unregistering before registering keeps a repeated InitPlugins on the same
                // project from attaching each handler twice.
                Mediator.Instance.Unregister("PluginToggled", TogglePlugin);
                Mediator.Instance.Register("PluginToggled", TogglePlugin);
                Mediator.Instance.Unregister("ToggleTracking", ToggleTracking);
                Mediator.Instance.Register("ToggleTracking", ToggleTracking);

                if (this.GetPlugin<OmniViewCapture>() == null)
                    _plugins.Add(new OmniViewCapture());

                //!Load all plugins
                await Task.WhenAll(_plugins.Select(p => Task.Run(() =>
                {
                    // The plugins load in parallel on thread-pool threads, and a plugin is
                    // configured only when its Load returns true; a failed plugin stays in the
                    // list but is left unconfigured.
                    if (p.Load())
                        p.Configure(null);
                })).ToList());
            }
            finally
            {
                // Released on a throw too, or DisablePlugins and Unload would wait forever.
                pluginsSemaphore.Release();
            }

            Logger.Log(MessageType.Info, "InitPlugins done");
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be parsed or fails the type check; on
        /// success it returns Project.Instance, which the constructor has set to the deserialized
        /// project.
        /// </summary>
        public static async Task<Project> Load(string file)
        {
            if (!File.Exists(file))
                return null;

            Logger.Log(MessageType.Info, $"Loading project {file}");

            var jsonSerializerSettings = new JsonSerializerSettings() {
                TypeNameHandling = TypeNameHandling.Auto,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects
            };

            // Add an event handler to display exceptions or do error handling:
            jsonSerializerSettings.Error = (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args) =>
            {
                Logger.Log(MessageType.Error, $"Error deserializing JSON: {args.ErrorContext.Error.Message}");
                // Marking the error as handled lets deserialization skip the bad member and carry
                // on instead of throwing.
                args.ErrorContext.Handled = true;
            };

            
            
            string projectData = await File.ReadAllTextAsync(file);

            Project project = null;
            JToken projectToken = null;
            try
            {
                // The text is parsed into a token tree first so that every "$type" can be checked
                // before TypeNameHandling.Auto is allowed to create any object.
                projectToken = JToken.Parse(projectData);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(MessageType.Error, $"Error reading project file: {ex.Message}");
            }

            if (projectToken != null)
            {
                if (projectToken is JContainer container && !HasOnlyKnownTypes(container))
                    Logger.Log(MessageType.Error, $"Project file {file} references types that cannot be loaded");
                else
                    project = JsonConvert.DeserializeObject<Project>(projectData, jsonSerializerSettings);
            }
            // Get the name from the file name
            string name = System.IO.Path.GetFileNameWithoutExtension(file);

            if (project != null)
            {
                // The stored name is replaced by the file name, so a renamed file loads under its
                // new name.
                project.Name = name;
                await project.InitPlugins();

                project.Path = file;
            }
            // Tracking is switched off on every load, including a failed one, which returns null.
            Mediator.Instance.Notify("ToggleTracking", false);
            if (project == null)
                return null;
            // Components are activated here for all persistent entities, including the built-in
            // managers that InitPlugins added.
            if (Project.Instance?._persistentEntities != null)
            {
                
                foreach (var p in Project.Instance._persistentEntities)
                {
                    //Activate the SceneEntity's components
                    if(p.Components!=null)
                    foreach (var comp in p.Components)
                        comp.Activate();
                }
            }

            // --> Camera
            int cameraQuota = 3;
            // If Quota is null, the comparison is null == false, which is false, so the default of
            // 3 stands. If the key is missing, TryGetValue sets the out value to 0, and the branch
            // restores 3.
            if (LicenseModuleImport.Quota?.TryGetValue("camera", out cameraQuota) == false)
            {
                cameraQuota = 3;
            }
            List<VideoCamera>? cameras = Project.Instance?.GetComponents<VideoCamera>().ToList();
            // Cameras past the quota are removed in collection order, so the first ones are kept;
            // for example, with a quota of 3 and 5 cameras, the entities owning cameras[3] and
            // cameras[4] are removed.
            if (cameras?.Count > cameraQuota && cameras != null) {
                for (int i = cameraQuota; i < cameras.Count; i++) {
                    Project.Instance?.RemovePersistentEntity(cameras[i].Owner);
                }
            }

            // --> Actor
            int actorQuota = 1;
            // Same fallback as for cameras: a missing "actor" key or a null Quota leaves an actor
            // quota of 1.
            if (LicenseModuleImport.Quota?.TryGetValue("actor", out actorQuota) == false)
            {
                actorQuota = 1;
            }
            List<Actor>? actors = Project.Instance?.GetComponents<Actor>().ToList();
            if (actors?.Count > actorQuota && actors != null)
            {
                for (int i = actorQuota; i < actors.Count; i++)
                {
                    Project.Instance?.RemovePersistentEntity(actors[i].Owner);
                }
            }

            Logger.Log(MessageType.Info, $"Project loaded: {name}");

            return Project.Instance;
        }

        /// <summary>
        /// Walks every property at any depth and fails on the first "$type" whose value is not a
        /// string, cannot be resolved, or resolves to a type that IsKnownType rejects.
        /// </summary>
        private static bool HasOnlyKnownTypes(JContainer root)
        {
            foreach (JProperty property in root.Descendants().OfType<JProperty>())
            {
                if (property.Name != "$type")
                    continue;
                Type type = property.Value.Type == JTokenType.String ? ResolveTypeName((string)property.Value) : null;
                if (!IsKnownType(type))
                    return false;
            }
            return true;
        }

        private static Type ResolveTypeName(string typeName)
        {
            try
            {
                // The resolver first reuses an already loaded assembly with the same simple name
                // and only falls back to Assembly.Load. Passing false for throwOnError makes an
                // unknown type come back as null.
                return Type.GetType(typeName,
                    assemblyName => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName.Name)
                        ?? Assembly.Load(assemblyName),
                    null, false);
            }
            catch (Exception)
            {
                // Any exception from loading an assembly is turned into null, which IsKnownType
                // then rejects.
                return null;
            }
        }

        /// <summary>
        /// Recursive check. For example, List&lt;SceneEntity&gt; passes because its definition
        /// List&lt;&gt; lives in System.Collections.Generic and SceneEntity lives in this assembly,
        /// while an array passes only if its element type does.
        /// </summary>
        private static bool IsKnownType(Type type)
        {
            if (type == null)
                return false;
            if (type.IsArray)
                return IsKnownType(type.GetElementType());
            // A constructed generic type needs both its open definition and every type argument to
            // be allowed.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsKnownType(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsKnownType);
            if (type.Assembly == typeof(Project).Assembly
                || typeof(Plugin).IsAssignableFrom(type)
                || typeof(CalvaVo.Components.Component).IsAssignableFrom(type))
                return true;
            // The typeof(Nullable<>) case matters because Nullable<int> reaches this point as its
            // generic definition.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid)
                || type == typeof(Nullable<>))
                return true;
            return type.Namespace == "System.Collections.Generic" || type.Namespace == "System.Collections.ObjectModel";
        }

        /// <summary>
        /// An index of -1 or null appends the entity, and any other value inserts it there. After
        /// adding, the entity's components are activated and the entity is marked active.
        /// </summary>
        public void AddPersistentEntity(SceneEntity entity, int? index = -1)
        {
            if (entity != null)
            {
                System.Console.WriteLine("Add: " + entity.Name);

                if (index == -1 || index == null)
                {
                        _persistentEntities?.Add(entity);
                }
                else
                {
                        _persistentEntities?.Insert(index.Value, entity);
                }

                //Activate the SceneEntity's components
                if (entity.Components != null)
                {
                    foreach (var comp in entity.Components)
                        comp.Activate();
                }
                
                entity.IsActive = true;
            }
        }

        /// <summary>
        /// Mirrors AddPersistentEntity in reverse order: the components are deactivated and the
        /// entity is marked inactive before it leaves the collection.
        /// </summary>
        public void RemovePersistentEntity(SceneEntity entity)
        {
            if (entity != null)
            {
                System.Console.WriteLine("Remove: " + entity.Name);

                //Deactivate the SceneEntity's components
                if (entity.Components != null)
                {
                    foreach (var comp in entity.Components)
                        comp.Deactivate();
                }


                entity.IsActive = false;

                _persistentEntities?.Remove(entity);
            }
        }

        private void SetCommands()
        {
            // Undo and Redo are enabled only while their lists are non-empty.
            UndoCommand = new RelayCommand<object>((x) =>
            {
                UndoRedo.Undo();
            }, x => UndoRedo.UndoList.Any());


            RedoCommand = new RelayCommand<object>((x) =>
            {
                UndoRedo.Redo();
            }
            , x => UndoRedo.RedoList.Any());

            SaveCommand = new RelayCommand<object>((x) =>
            {
                SaveProject(Path);
            });

            AddPersistentEntityCommand = new RelayCommand<SceneEntity>((x) =>
            {
                AddPersistentEntity(x, -1);
                // Read after the append, so it is the new entity's position; redo reinserts the
                // entity at that same index.
                int? entityIndex = _persistentEntities?.Count - 1;
                UndoRedo.Add(new UndoRedoAction(
                    () =>
                    {
                        RemovePersistentEntity(x);
                    },
                    () =>
                    {
                        AddPersistentEntity(x, entityIndex);
                    },
                    $"Add {x.Name} to {Name}"));

            }, null);


            RemovePersistentEntityCommand = new RelayCommand<SceneEntity>((x) =>
            {
                // Captured before the removal so that undo restores the entity at its old
                // position. If the entity was not in the collection, IndexOf gives -1, and undo
                // simply appends it.
                int? entityIndex = _persistentEntities?.IndexOf(x);
                RemovePersistentEntity(x);

                UndoRedo.Add(new UndoRedoAction(
                () =>
                {
                    AddPersistentEntity(x, entityIndex);
                },
                () =>
                {
                    RemovePersistentEntity(x);
                },
                $"Remove {x.Name}"));

            }, null);
        }

        /// <summary>
        /// Unloads each plugin but leaves the list intact; Unload clears it afterwards.
        /// </summary>
        public async Task DisablePlugins()
        {
            await pluginsSemaphore.WaitAsync();

            try
            {
                foreach (Plugin p in _plugins)
                    p.Unload();
            }
            finally
            {
                pluginsSemaphore.Release();
            }
        }
        /// <summary>
        /// Handler for the "PluginToggled" mediator message, whose payload must be a plugin Type.
        /// If no plugin of exactly that type is present, one is created through its parameterless
        /// constructor and added only when Load succeeds; otherwise the existing plugin is unloaded
        /// under the semaphore and removed.
        /// </summary>
        private async void TogglePlugin(object x)
        {
            Type pluginType = (Type)x;
            Plugin plugin = _plugins.FirstOrDefault(p => p.GetType() == pluginType);

            if (plugin == null)
            {
                // If not enabled, enable the plugin
                plugin = (Plugin)Activator.CreateInstance(pluginType);
                if (plugin != null)
                {
                    if (plugin.Load())
                    {
                        _plugins.Add(plugin);
                        plugin.Configure(null);
                    }
                }
            }
            else
            {
                await pluginsSemaphore.WaitAsync();
                try
                {
                    plugin?.Unload();
                }
                finally
                {
                    pluginsSemaphore.Release();
                }
                if (plugin != null)
                    _plugins.Remove(plugin);
            }
        }
        /// <summary>
        /// The name and Type overloads match the exact runtime type, while the generic overload
        /// uses "is T" and so also returns a subclass of T.
        /// </summary>
        public Plugin GetPlugin(string name)
        {
            Type pluginType = PluginUtils.NameToPluginType(name);
            return _plugins.FirstOrDefault(p => p.GetType() == pluginType);
        }
        public Plugin GetPlugin(Type type)
        {
            return _plugins.FirstOrDefault(p => p.GetType() == type);
        }
        public T GetPlugin<T>() where T : Plugin
        {
            return _plugins.FirstOrDefault(p => p is T) as T;
        }
        /// <summary>
        /// Returns the component from the first persistent entity that has one of the given type,
        /// or null when none does.
        /// </summary>
        public CalvaVo.Components.Component GetComponent(Type type)
        {
            return _persistentEntities?.FirstOrDefault(p => p.GetComponent(type) != null)
                ?.GetComponent(type);
        }
        public T GetComponent<T>() where T : CalvaVo.Components.Component
        {
            var entity = _persistentEntities?.FirstOrDefault(p => p.GetComponent<T>() != null);

            if (entity == null)
                return null;

            return entity.GetComponent<T>();
        }
        public IEnumerable<CalvaVo.Components.Component> GetComponents(Type type)
        {
            return _persistentEntities.SelectMany(e => e.GetComponents(type));
        }
        public IEnumerable<T> GetComponents<T>() where T : CalvaVo.Components.Component
        {
            return _persistentEntities.SelectMany(e => e.GetComponents<T>());
        }
        /// <summary>
        /// Collects, in entity order, the component each entity returns for c's runtime type and
        /// gives c's position in that list. For example, if c sits on the third of three camera
        /// entities, the result is 2; the result is -1 when c is not found.
        /// </summary>
        public int GetComponentID(CalvaVo.Components.Component c)
        {
            if (_persistentEntities != null)
            {
                List<CalvaVo.Components.Component> comps = new List<CalvaVo.Components.Component>();
                for (int i = 0; i < _persistentEntities.Count; i++)
                {
                    var comp = _persistentEntities[i]?.GetComponent(c.GetType());
                    if (comp != null)
                        comps.Add(comp);
                }
                return comps.IndexOf(c);
            }
            return -1;
        }
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // 对象反序列化后的操作
            if (_persistentEntities != null)
            {
                // Tells bindings that the entity collection has been filled by deserialization.
                OnPropertyChanged(nameof(_persistentEntities));
            }
        }

        public void SaveProject(string filePath)
        {
            var jsonSerializerSettings = new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
                TypeNameHandling = TypeNameHandling.Auto,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects
            };

            // Path and Name are updated before serializing, so the written file already contains
            // them.
            Path = filePath;
            Name = System.IO.Path.GetFileNameWithoutExtension(filePath);
            string jsonString = JsonConvert.SerializeObject(this, jsonSerializerSettings);
            File.WriteAllText(filePath, jsonString);
            // Runs only after the write completes; if WriteAllText throws, the undo anchor is left
            // where it was.
            UndoRedo.SetAnchor();
        }

        public async Task Unload()
        {
            Logger.Log(MessageType.Info, "Unload Project: " + Name);
            CalvaVo.Windows.SingletonWindow.CloseSingleton();
            Mediator.Instance.Notify("ToggleTracking", false);

            //Deactivate and remove the project's scene
            if (_persistentEntities != null)
            {
                // Removes from the end backwards, so taking out an item never shifts the index of
                // one still to be visited.
                for (int i = _persistentEntities.Count - 1; i >= 0; i--)
                {
                    RemovePersistentEntity(_persistentEntities[i]);
                }
            }

            await DisablePlugins();
            _plugins.Clear();

            // Once these handlers are unregistered, this project no longer reacts to plugin or
            // tracking messages after it is unloaded.
            Mediator.Instance.Unregister("PluginToggled", TogglePlugin);
            Mediator.Instance.Unregister("ToggleTracking", ToggleTracking);

            Logger.Log(MessageType.Info, "Project unloaded");
        }

        private static void OnInstanceChanged()
        {
            // The current Instance is passed as the sender; the method is static because the event
            // itself is static.
            InstanceChanged?.Invoke(Instance, EventArgs.Empty);
        }
    }
}
