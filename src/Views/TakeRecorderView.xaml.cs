/*
 * Runs the take recorder panel. It binds to the current project's TakeRecorder component and
 * rebinds whenever the project instance changes. It mirrors the recorder's CurrentState onto the
 * record and play buttons. Mouse handlers make the one record button start, stop or unload
 * depending on state, and selecting a take in the list loads it and starts playback. The export
 * commands are enabled only while the matching plugin is present; they ask for a folder, check for
 * files that would be overwritten, send ToggleTracking with false and then hand the take to
 * TakeRecorder.Export.
 */
using Microsoft.Win32;
using CalvaVo.Components;
using CalvaVo.DllImports;
using CalvaVo.Utilities;
using CalvaVo.Utilities.Controls;
using CalvaVo.Windows;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;
using Window = System.Windows.Window;

namespace CalvaVo.Views;

public partial class TakeRecorderView : UserControl
{
    /// <summary>
    /// OnExport sets the export context menu's DataContext to this view, so the menu reaches these
    /// commands; SetCommands creates them.
    /// </summary>
    public ICommand? ExportFbx { get; private set; }
    public ICommand? ExportBvh { get; private set; }
    public ICommand? ExportGlb { get; private set; }

    /// <summary>
    /// Null when the current project has no TakeRecorder component, which is why calls on it mostly
    /// go through ?. or an early return.
    /// </summary>
    private TakeRecorder? takeRecorder;

    public TakeRecorderView()
    {
        InitializeComponent();
        Tag = Properties.Resources.take_rec;

        // Reset runs once now and again on every Project.InstanceChanged, so the view follows
        // whichever project is current.
        Reset();
        Project.InstanceChanged += (sender, e) => Reset();
    }

    private void Reset()
    {
        // If the project has no TakeRecorder, DataContext becomes null and no handler is attached,
        // but the commands are still rebuilt and the state refresh still runs.
        takeRecorder = Project.Instance.GetComponent<TakeRecorder>();
        DataContext = takeRecorder;
        if (takeRecorder != null)
        {
            takeRecorder.PropertyChanged += TakeRecorder_PropertyChanged;
        }
        // Each CanExecute reads Project.Instance when it is evaluated, so an export entry is
        // enabled only while its plugin is loaded.
        SetCommands();
        // Acts like a CurrentState change so the buttons match the new recorder's state at once;
        // with no recorder the switch gets null, matches no case and the buttons keep their look.
        TakeRecorder_PropertyChanged(this, new PropertyChangedEventArgs("CurrentState"));
    }
    private void SetCommands()
    {
        ExportFbx = new RelayCommand<object?>(
            x => OnExportAsFbx(x!),
            x => Project.Instance.GetPlugin<FbxPlugin>() != null);
        ExportBvh = new RelayCommand<object?>(
            x => OnExportAsBvh(x!),
            x => Project.Instance.GetPlugin<BvhPlugin>() != null);
        ExportGlb = new RelayCommand<object?>(
            x => OnExportAsGlb(x!),
            x => Project.Instance.GetPlugin<GltfPlugin>() != null);
    }

    private void TakeRecorder_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only CurrentState changes touch the buttons; every other property change is ignored.
        if (e.PropertyName == nameof(TakeRecorder.CurrentState))
        {
            // States with no case here, such as Seeking, leave both buttons as they were.
            switch (takeRecorder?.CurrentState)
            {
                case TakeRecorder.State.Ready:
                    recButton.Kind = MaterialDesignThemes.Wpf.PackIconKind.RecordCircleOutline;
                    recButton.ToolTip = "Start Recording";
                    playIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.PlayArrow;
                    playLabel.Content = Properties.Resources.play;
                    break;
                // Recording changes only the record button; the play button keeps whatever it
                // showed before.
                case TakeRecorder.State.Recording:
                    recButton.Kind = MaterialDesignThemes.Wpf.PackIconKind.Square;
                    recButton.ToolTip = "Stop Recording";
                    break;
                // With a take loaded, whether playing or paused, the record button becomes the
                // unload button, matching the unload branch in OnRecord.
                case TakeRecorder.State.Playback:
                    playIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;
                    playLabel.Content = Properties.Resources.pause;
                    recButton.Kind = MaterialDesignThemes.Wpf.PackIconKind.StopBackupRestore;
                    recButton.ToolTip = "Unload Take";
                    break;
                case TakeRecorder.State.Paused:
                    recButton.Kind = MaterialDesignThemes.Wpf.PackIconKind.StopBackupRestore;
                    recButton.ToolTip = "Unload Take";
                    playIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.PlayArrow;
                    playLabel.Content = Properties.Resources.play;
                    break;
            }
        }
    }

    /// <summary>
    /// Each branch does one action and returns, so a click that unloads a take never also starts a
    /// recording.
    /// </summary>
    private void OnRecord(object sender, MouseButtonEventArgs e)
    {
        if (takeRecorder?.CurrentState != TakeRecorder.State.Recording)
        {
            // Unloading comes first: with a take loaded the click only unloads it, clears the list
            // selection and sends ToggleTracking with false.
            if (takeRecorder?.LoadedTake != null)
            {
                takeRecorder?.UnloadTake();
                // Clearing the selection fires takeList_SelectionChanged, but with no Take
                // selected it loads nothing.
                takeList.SelectedItem = null;
                Mediator.Instance.Notify("ToggleTracking", false);
                return;
            }

            // Recording needs a live tracking session; without one a warning toast is shown
            // instead.
            if (!Project.Instance.Tracking)
            {
                var data = new ToastNotificationData
                {
                    Title = "Recording",
                    Message = "Nothing to record. You have to start capturing session first.",
                    Duration = 5,
                    ToastType = ToastType.Warning
                };
                Mediator.Instance.Notify("ShowToastNotification", data);
                return;
            }

            // A false result shows the missing-source warning. So does a null recorder: it passes
            // the earlier checks, and ?. yields null, which is not true.
            if (takeRecorder?.StartRecording() != true)
            {
                var data = new ToastNotificationData
                {
                    Title = "Recording",
                    Message = "No Recording Sources. You have to attach a Recorder Component to an Actor.",
                    Duration = 5,
                    ToastType = ToastType.Warning
                };
                Mediator.Instance.Notify("ShowToastNotification", data);
                return;
            }
        }
        else if (takeRecorder?.CurrentState == TakeRecorder.State.Recording)
        {
            takeRecorder?.StopRecording();
        }

        
    }
    /// <summary>
    /// The take comes from the clicked icon's DataContext; a click from any other sender, or on an
    /// icon without a Take, is ignored.
    /// </summary>
    private void DeleteTake(object sender, MouseButtonEventArgs e)
    {
        if (sender is MaterialDesignThemes.Wpf.PackIcon icon)
        {
            if (icon.DataContext is TakeRecorder.Take take)
            {
                takeRecorder?.DeleteTake(take);
            }
        }
    }

    private void LoadTake(object sender, MouseButtonEventArgs e)
    {
        if (sender is MaterialDesignThemes.Wpf.PackIcon icon)
        {
            if (icon.DataContext is TakeRecorder.Take take){
                // Selecting the item instead of loading it here sends the work through
                // takeList_SelectionChanged, which stops any recording, loads the take and starts
                // playback.
                takeList.SelectedItem = take;
            }
        }
    }

    private void takeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An active recording is stopped before a newly selected take is loaded.
        if (takeRecorder?.CurrentState == TakeRecorder.State.Recording)
        {
            takeRecorder?.StopRecording();
        }
        if (sender is System.Windows.Controls.ListBox listbox)
        {
            // A cleared selection, or an item that is not a Take, has only the stop-recording
            // effect above.
            if (listbox.SelectedItem is TakeRecorder.Take take)
            {
                takeRecorder?.LoadTake(take);
                takeRecorder?.StartPlayback();
            }
        }
    }

    private void OnPlayback(object sender, RoutedEventArgs e)
    {
        // Paused or Seeking resumes playback, Playback pauses it, and Ready or Recording ignores
        // the click.
        if (takeRecorder?.CurrentState is TakeRecorder.State.Paused or TakeRecorder.State.Seeking)
        {
            takeRecorder?.StartPlayback();
        }
        else if (takeRecorder?.CurrentState == TakeRecorder.State.Playback)
        {
            takeRecorder?.PausePlayback();
        }
    }

    private void timeHead_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        if (takeRecorder == null) return;
        // Dragging stays true from the start of the time-head drag until DragCompleted clears it.
        takeRecorder.Dragging = true;
    }

    private void timeHead_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (takeRecorder == null) return;
        takeRecorder.Dragging = false;
    }

    private void OnExport(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            if (element?.ContextMenu != null)
            {
                // The menu's DataContext becomes this view so its items can bind to the export
                // commands; PlacementTarget is the clicked element, which OnExportAsGlb reads to
                // find the take.
                element.ContextMenu.DataContext = this;
                element.ContextMenu.PlacementTarget = element;
                element.ContextMenu.IsOpen = true;
                // Marking the click handled keeps it from routing further up the tree.
                e.Handled = true;
            }
        }
    }

    private void OnExportAsFbx(object sender)
    {
        // Anything other than a Take as the command parameter makes the export do nothing.
        if (sender is TakeRecorder.Take take)
        {
            var dialog = new OpenFolderDialog
            {
                AddToRecent = true,
                Title = "Export Location"
            };

            if (dialog.ShowDialog() == true)
            {
                var path = dialog.FolderName;
                // GetExportFileNames gives base names; each is checked with .fbx appended in the
                // chosen folder.
                var fileNames = takeRecorder?.GetExportFileNames(take);
                if (fileNames != null)
                {
                    foreach (var str in fileNames)
                    {
                        if (File.Exists(dialog.FolderName + "/" + str + ".fbx"))
                        {
                            var messageBox = new NeoMessageBox(Properties.Resources.overwrite_file + " " + str, "File Exists",
                                MessageBoxButton.YesNo, MessageBoxImage.Exclamation)
                            {
                                Owner = Window.GetWindow(this)
                            };

                            messageBox.ShowDialog();
                            // Yes breaks out of the loop, so later names go unchecked: with names
                            // A and B both present, only A is asked about. No cancels the whole
                            // export.
                            if (messageBox.Result == MessageBoxResult.Yes)
                            {
                                break;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                }


                // Settings are asked for only after the overwrite check passes; without a true
                // DialogResult nothing is exported.
                var settingsWindow = new FbxExportSettingsWindow()
                {
                    Owner = Window.GetWindow(this)
                };

                settingsWindow.ShowDialog();

                if (settingsWindow.DialogResult == true)
                {
                    Mediator.Instance.Notify("ToggleTracking", false);
                    var exportSettings = settingsWindow.ExportSettings;

                    // FBX is the only export given a real settings object, the one filled in by
                    // the window.
                    takeRecorder?.Export(take, path, Recorder.ExportType.FBX, exportSettings);
                }
            }
        }
    }
    /// <summary>
    /// Serves both BVH and GLB: extension sets the file name used in the overwrite check and type
    /// selects the exporter; the BVH command relies on the defaults.
    /// </summary>
    private void OnExportAsBvh(object sender, string extension = ".bvh", Recorder.ExportType type = Recorder.ExportType.BVH)
    {
        if (sender is TakeRecorder.Take take)
        {
            var dialog = new OpenFolderDialog
            {
                AddToRecent = true,
                Title = "Export Location"
            };

            if (dialog.ShowDialog() == true)
            {
                var path = dialog.FolderName;
                var fileNames = takeRecorder?.GetExportFileNames(take);
                if (fileNames != null)
                {
                    foreach (var str in fileNames)
                    {
                        // Same overwrite rule as FBX: the first confirmed overwrite ends the
                        // checks, and No aborts.
                        if (File.Exists(dialog.FolderName + "/" + str + extension))
                        {
                            var messageBox = new NeoMessageBox(Properties.Resources.overwrite_file + " " + str, "File Exists",
                                MessageBoxButton.YesNo, MessageBoxImage.Exclamation)
                            {
                                Owner = Window.GetWindow(this)
                            };

                            messageBox.ShowDialog();
                            if (messageBox.Result == MessageBoxResult.Yes)
                            {
                                break;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                }

                // BVH and GLB have no settings dialog, so an empty object takes the place of the
                // settings argument.
                Mediator.Instance.Notify("ToggleTracking", false);

                takeRecorder?.Export(take, path, type, new object());
            }
        }
    }
    private void OnExportAsGlb(object sender)
    {
        // The GLB menu item passes itself as the parameter; its menu's DataContext is this view,
        // so the take is read from the row's icon the menu was opened on. GLB has no settings
        // either: it takes BVH's folder dialog and overwrite check.
        var item = sender as MenuItem;
        // If any step in the chain is not the expected type, null is passed, and OnExportAsBvh
        // does nothing since null is not a Take.
        OnExportAsBvh(((item?.Parent as ContextMenu)?.PlacementTarget as FrameworkElement)?.DataContext, ".glb", Recorder.ExportType.GLTF);
    }

    private void OnDock(object sender, MouseButtonEventArgs e)
    {
        // Passes this view to DockTabsManager.Dock with its own type as the type argument.
        DockTabsManager.Instance.Dock<TakeRecorderView>(this);
    }

    private void OnToggleSound(object sender, MouseButtonEventArgs e)
    {
        // Only a click from a PackIcon flips PlayAudio; the icon is used for nothing else.
        if(sender is MaterialDesignThemes.Wpf.PackIcon icon)
        {
            takeRecorder!.PlayAudio = !takeRecorder.PlayAudio;
        }
    }
}
