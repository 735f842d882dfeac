using MaterialDesignThemes.Wpf;
using CalvaVo.Utilities;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CalvaVo;
using CalvaVo.Components;
using CalvaVo.WebView.Tracking3DView;
using CalvaVo.WebView;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;

namespace CalvaVo.Views
{
    public partial class TrackingView : UserControl
    {
        #region Vars

        bool _isWebViewInitialized = false;

        public string[] MenuItemList => PluginUtils.MenuItemList;

        #endregion Vars

        #region Props

        public CollectionViewSource FilteredActorEntities { get; }
        public ICommand TrackingCommand { get; private set; }
        public ICommand AddActorCommand { get; private set; }
        public ICommand AvatarCommand { get; private set; }
        public ICommand SkeletonCommand { get; private set; }
        public ICommand AddComponentCommand { get; private set; }
        #endregion Props

        public TrackingView()
        {
            InitializeComponent();

            Binding dockBinding = new Binding("Visibility")
            {
                Source = dockView
            };
            dockPanel.SetBinding(VisibilityProperty, dockBinding);
            bottomSplitter.SetBinding(VisibilityProperty, dockBinding);

            dockPanel.IsVisibleChanged += DockPanel_IsVisibleChanged;
            this.IsVisibleChanged += DockPanel_IsVisibleChanged;

            FilteredActorEntities = new CollectionViewSource();
            FilteredActorEntities.Filter += (s, e) =>
            {
                SceneEntity entity = e.Item as SceneEntity;
                Actor actor = entity?.GetComponent<Actor>();
                e.Accepted = actor != null;
            };

            Loaded += TrackingView_Loaded;

            TrackingCommand =
                new RelayCommand<Tracking3DControl>(_ => OnTrack(), x =>
                {
                    if (Project.Instance.GetPlugin<OmniViewCapture>()?.Ready == true)
                    {
                        if (Project.Instance.GetComponent<CalvaVo.Components.TakeRecorder>()?.CurrentState == CalvaVo.Components.TakeRecorder.State.Ready)
                        {
                            CalvaVo.Components.TakeRecorder takeRecorder = Project.Instance.GetComponent<CalvaVo.Components.TakeRecorder>();
                            // Both checks above passed, yet tracking stays disabled while a take
                            // is loaded in the recorder.
                            if (takeRecorder != null && takeRecorder.LoadedTake != null) return false;

                            // Multi-camera tracking needs at least two video cameras in the
                            // project; one camera is not enough.
                            return Project.Instance.GetComponents<VideoCamera>().Count() >= 2;
                        }
                    }
                    return false;
                });

            AvatarCommand = new RelayCommand<Tracking3DControl>(_ => OnAvatar(), null);
            SkeletonCommand = new RelayCommand<Tracking3DControl>(_ => OnSkeleton(), null);
            AddActorCommand = new RelayCommand<Tracking3DControl>(x =>
            {
                var entities = FilteredActorEntities.View?.Cast<SceneEntity>().ToList();

                SceneEntity actorEntity = new SceneEntity();
                // The number is the count of actor entities shown plus one, so with 2 actors the
                // new one is named Actor_3. If the view is null the count is null and the name is
                // just "Actor_".
                Actor actor = new Actor(actorEntity) { Name = "Actor_" + (entities?.Count + 1) };
                actorEntity.Name = actor.Name;

                Project.Instance.AddPersistentEntityCommand?.Execute(actorEntity);
                outliner.SelectedItem = actorEntity;
            }, x =>
            {
                // Sixteen actors is a hard cap, whatever the licence quota allows.
                if (outliner.Items.Count >= Actors.MaxActors) return false;
                // Without an "actor" entry in the licence quota, adding actors is always refused.
                if (!LicenseModuleImport.Quota.TryGetValue("actor", out int maxActorCount)) return false;
                if (outliner.Items.Count >= maxActorCount) return false;
                if (Project.Instance.GetPlugin<OmniViewCapture>()?.Ready != true) return false;
                if (Project.Instance.GetComponent<CalvaVo.Components.TakeRecorder>()?.CurrentState != CalvaVo.Components.TakeRecorder.State.Ready) return false;
                // A non-Record icon means tracking is running, and actors cannot be added during
                // tracking.
                if (trackingIcon.Kind != PackIconKind.Record) return false;
                if (!_isWebViewInitialized) return false;
                return true;
            });

            AddComponentCommand = new RelayCommand<object>(parameter =>
            {
                ContextMenu contextMenu = (ContextMenu)Resources["contextMenu"];
                // The menu binds each string item as the command parameter, so anything else is
                // ignored.
                if (!(parameter is string menu)) return;

                Component component = null;
                var actor = outliner?.SelectedItem;
                if (actor is not SceneEntity) return;

                component = PluginUtils.ComponentFactory(menu, (SceneEntity)actor);
                if (component == null) return;
                OnAddComponent((SceneEntity)actor, component);
                Logger.Log(MessageType.Info, $"Add {menu} Component to Actor {((SceneEntity)actor).Name} ");

                // Undo removes the same component instance and redo re-adds it, so the component
                // keeps its state across undo and redo.
                Project.UndoRedo.Add(new UndoRedoAction(
                    () => OnRemoveComponent((SceneEntity)actor, component),
                    () => OnAddComponent((SceneEntity)actor, component),
                    $"Add {menu} to {((SceneEntity)actor).Name}"));
            },
            parameter =>
            {
                if (!(parameter is string menuItem)) return false;
                return PluginUtils.MenuEnabled(menuItem);
            });

            Mediator.Instance.Register("RemoveComponent", x =>
            {
                Component component = x as Component;
                if (component != null && component.Owner != null)
                {
                    // Removing the Actor component deletes the whole entity and is not put on the
                    // undo stack; other components are removed with undo support.
                    if (component.GetType() == typeof(Actor))
                    {
                        Project.Instance.RemovePersistentEntityCommand?.Execute(component.Owner);
                        outliner.SelectedItem = null;
                    }
                    else
                    {
                        OnRemoveComponent(component.Owner, component);

                        Project.UndoRedo.Add(new UndoRedoAction(() => OnAddComponent(component.Owner, component),
                            () => OnRemoveComponent(component.Owner, component), $"Remove {component.GetType().Name} from {component.Owner.Name}"));
                    }
                }
            });
            Mediator.Instance.Register("ToggleTracking", ToggleTracking);

            // DataContext is cleared and then set again so that bindings to
            // FilteredActorEntities.View and the commands read the new project's entities.
            Project.InstanceChanged += (sender, e) =>
            {
                DataContext = null;
                if (Project.Instance != null)
                {
                    FilteredActorEntities.Source = Project.Instance._persistentEntities;
                }
                DataContext = this;
            };
            DataContext = this;

            Mediator.Instance.Register("WebViewInitialized", OnWebViewInitialized);
        }

        private void TrackingView_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= TrackingView_Loaded;
        }
        private void DockPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is UIElement)
            {
                // The row height follows dockView's own visibility rather than the sender, because
                // dockPanel and the splitter mirror it through the binding.
                UpdateBottomRowHeight(dockView.Visibility);
            }
        }
        private void UpdateBottomRowHeight(Visibility visibility)
        {
            if (bottomRow == null) return;
            if (visibility == Visibility.Visible)
            {
                // While the dock has not been laid out, ActualHeight is 0, so the row opens at 100
                // instead of collapsing.
                bottomRow.Height = new GridLength(dockView.ActualHeight == 0 ? 100 : dockView.ActualHeight);
                bottomRow.MinHeight = 50;
            }
            else
            {
                bottomRow.Height = new GridLength(0);
                bottomRow.MinHeight = 0;
            }
        }

        private void OnWebViewInitialized(object obj)
        {
            _isWebViewInitialized = true;
            ((RelayCommand<Tracking3DControl>)AddActorCommand)?.RaiseCanExecuteChanged();
        }
        void OnAvatar()
        {
            // IsChecked here is the state before the toggle applies, so a checked button sends
            // false.
            if (avatarToggle.IsChecked == true)
                Mediator.Instance.Notify("ToggleAvatar", false);
            else
                Mediator.Instance.Notify("ToggleAvatar", true);
        }
        void OnAddComponent(SceneEntity actor, Component component)
        {
            // The containment check keeps a redo after a manual re-add from attaching the
            // component twice.
            if (actor.Components != null && !actor.Components.Contains(component))
            {
                actor.AddComponent(component);
            }
        }

        void OnRemoveComponent(SceneEntity actor, Component component)
        {
            actor.RemoveComponent(component);
        }

        void OnSkeleton()
        {
            if (skeletonToggle.IsChecked == true)
                Mediator.Instance.Notify("ToggleSkeleton", false);
            else
                Mediator.Instance.Notify("ToggleSkeleton", true);
        }

        void OnTrack()
        {
            // The icon kind is the only record of whether tracking is running; ToggleTracking sets
            // it.
            if (trackingIcon.Kind == PackIconKind.Record)
            {
                Mediator.Instance.Notify("ToggleTracking", true);
                Logger.Log(MessageType.Info, "Tracking started");
            }
            else
            {
                Mediator.Instance.Notify("ToggleTracking", false);
                Logger.Log(MessageType.Info, "Tracking stopped");
            }
        }

        void ToggleTracking(object mode)
        {
            // The argument must be a bool, or the cast throws.
            if ((bool)mode)
            {
                trackingIcon.Kind = PackIconKind.StopCircleOutline;
                trackingIcon.Foreground = (SolidColorBrush)(Application.Current.Resources["MaterialDesign.Brush.Primary"]);
                trackingLabel.Content = Properties.Resources.stop;
                trackingIcon.ToolTip = Properties.Resources.stop_tracking;
            }
            else
            {
                trackingIcon.Kind = PackIconKind.Record;
                trackingIcon.Foreground = (SolidColorBrush)(Application.Current.Resources["MaterialDesign.Brush.Success"]);
                trackingLabel.Content = Properties.Resources.run;
                trackingIcon.ToolTip = Properties.Resources.start_tracking;
            }
        }
        void ListBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ListBox view = sender as ListBox;
            if (view?.SelectedItem != null)
            {
                // A click on the list's empty area clears the selection, which also empties the
                // details panel.
                view.SelectedItem = null;
            }
        }

        private void OnAddComponentClick(object sender, RoutedEventArgs e)
        {
            if (sender is not UIElement button) return;
            if (Resources["contextMenu"] is not ContextMenu contextMenu) return;
            contextMenu.PlacementTarget = button;
            contextMenu.IsOpen = true;
            // Handled stops the click from bubbling further once the menu has been opened on this
            // button.
            e.Handled = true;
        }
    }
}
