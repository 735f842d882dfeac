/*
 * Shows a video camera bound through the view's data context and edits its 14-number calibration,
 * its name, its device and its resolution. Calibration can be copied, pasted, reset, imported and
 * exported through context-menu commands. Each calibration change goes through the same steps:
 * snapshot the old value with GetCalibrationAction, assign the new array, snapshot again, and push
 * both snapshots onto Project.UndoRedo. A rename follows a similar pattern, using the text
 * captured when the name box gains focus. The camera is started or stopped from the activate
 * button, whose label comes from the converter at the end of the file.
 */
using CalvaVo.Components;
using CalvaVo.Utilities;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace CalvaVo
{
    /// <summary>
    /// VideoCameraView
    /// </summary>
    public partial class VideoCameraView : UserControl
    {
        public ICommand CopyCommand { get; private set; }
        public ICommand PasteCommand { get; private set; }
        public ICommand ResetCommand { get; private set; }
        public ICommand ImportCommand { get; private set; }
        public ICommand ExportCommand { get; private set; }
        private string _originalCameraName = "";
        /// <summary>
        /// Builds the commands and sets the context menu's DataContext to the view itself, because
        /// a ContextMenu resource does not inherit one, so its items can bind to these command
        /// properties.
        /// </summary>
        public VideoCameraView()
        {
            InitializeComponent();

            // The binding has no explicit source, so the "IsLoading" path is resolved against the
            // data context the spinner inherits.
            RootComponent.spinner.SetBinding(Utilities.LoadingSpinner.IsLoadingProperty, new Binding("IsLoading"));
            // OnResetCalib has an event-handler signature, so the command passes a made-up
            // left-button event; the method never reads either argument.
            ResetCommand = new RelayCommand<VideoCameraView>((x) => OnResetCalib(x, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)), null);
            CopyCommand = new RelayCommand<VideoCameraView>((x) => OnCopy(), null);
            // Paste is the only command with a can-execute check, so it stays disabled until the
            // clipboard holds a valid array.
            PasteCommand = new RelayCommand<VideoCameraView>((x) => OnPaste(), (x) => CanPaste());
            ImportCommand = new RelayCommand<VideoCameraView>((x) => OnImport(), null);
            ExportCommand = new RelayCommand<VideoCameraView>((x) => OnExport(), null);
            ((ContextMenu)Resources["contextMenu"]).DataContext = this;
        }

        /// <summary>
        /// Returns true only when the clipboard text parses as a JSON array of exactly 14 numbers.
        /// For example, "[1,2]" fails the length test, and plain words throw JsonException, which
        /// returns false.
        /// </summary>
        private bool CanPaste()
        {
            if (Clipboard.ContainsData(DataFormats.Text))
            {
                var jsonString = Clipboard.GetData(DataFormats.Text) as string;
                if (!string.IsNullOrEmpty(jsonString))
                {
                    try
                    {
                        var array = JsonConvert.DeserializeObject<double[]>(jsonString);
                        return array != null && array.Length == 14;
                    }
                    catch (JsonException)
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        private void OnPaste()
        {
            if (Clipboard.ContainsData(DataFormats.Text))
            {
                var jsonString = Clipboard.GetData(DataFormats.Text) as string;
                if (!string.IsNullOrEmpty(jsonString))
                {
                    try
                    {
                        var array = JsonConvert.DeserializeObject<double[]>(jsonString);
                        // Any failed check lands in the else branch. That includes a data context
                        // that is not a VideoCamera, a null array, or an array whose length is not
                        // 14.
                        if (DataContext is VideoCamera camera && array != null && array.Length == 14)
                        {
                            // The snapshot taken before the assignment becomes the undo step, and
                            // the one taken after it becomes the redo step.
                            var oldCalibData = GetCalibrationAction();
                            camera.Calibration = array;
                            var newCalibData = GetCalibrationAction();
                            Project.UndoRedo.Add(new UndoRedoAction(oldCalibData, newCalibData, "calibration"));
                        }
                        else
                        {
                            MessageBox.Show("Invalid calibration data in clipboard. Expected a JSON array of 14 numbers.", "Paste Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (JsonException)
                    {
                        MessageBox.Show("Invalid calibration data format in clipboard. Expected a JSON array.", "Paste Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void OnCopy()
        {
            if (DataContext is VideoCamera camera && camera.Calibration != null)
            {
                // Writes a bare JSON array, which is the same format CanPaste and OnPaste accept.
                Clipboard.SetDataObject(JsonConvert.SerializeObject(camera.Calibration));
            }
        }

        /// <summary>
        /// Loads a .calib file written by OnExport and applies only its "Calibration" entry. Read
        /// and parse errors are logged, not thrown.
        /// </summary>
        private void OnImport()
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "CalvaVo Calib Files (*.calib;)|*.calib;",
                Title = "Load  Camera Calibration"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                var filePath = openFileDialog.FileName;

                if (!string.IsNullOrEmpty(filePath))
                {
                    try
                    {
                        var jsonData = File.ReadAllText(filePath);
                        var loadedData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);

                        if (loadedData != null && loadedData.ContainsKey("Calibration"))
                        {
                            // The value in an object-typed dictionary arrives as a JSON token, so
                            // it is turned back into JSON text and parsed a second time as a
                            // double array.
                            var calibration = JsonConvert.DeserializeObject<double[]>(loadedData["Calibration"].ToString());

                            // If the array is the wrong length or the camera is missing, the
                            // camera is left unchanged and no log entry is written.
                            if (DataContext is VideoCamera camera && calibration != null && calibration.Length == 14)
                            {
                                var oldCalibData = GetCalibrationAction();
                                camera.Calibration = calibration;
                                var newCalibData = GetCalibrationAction();
                                Project.UndoRedo.Add(new UndoRedoAction(oldCalibData, newCalibData, "calibration"));
                                Logger.Log(MessageType.Info, $"Calibration data loaded from {filePath}");
                            }
                        }
                        else
                        {
                            Logger.Log(MessageType.Error, "Invalid calibration data format in file. Expected a JSON object with a 'Calibration' key.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(MessageType.Error, $"Error loading calibration data: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Saves a JSON object with "Camera" and "Calibration" keys. Only "Calibration" is read
        /// back by OnImport.
        /// </summary>
        private void OnExport()
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CalvaVo Calib Files (*.calib;)|*.calib;",
                DefaultExt = ".calib",
                Title = "Save Camera Calibration"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                var filePath = saveFileDialog.FileName;

                if (!string.IsNullOrEmpty(filePath))
                {
                    try
                    {
                        if (DataContext is VideoCamera camera && camera.Calibration != null)
                        {
                            var dataToSave = new Dictionary<string, object>
                            {
                                {"Camera", camera.CameraName == null ? " " : camera.CameraName },
                                { "Calibration", camera.Calibration }
                            };
                            var jsonData = JsonConvert.SerializeObject(dataToSave);
                            File.WriteAllText(filePath, jsonData);
                            Logger.Log(MessageType.Info, $"Calibration data saved to {filePath}");
                        }
                        else
                        {
                            Logger.Log(MessageType.Error, "No calibration data to save.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(MessageType.Error, $"Error saving calibration data: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Opens a non-modal calibration window that shares this view's camera as its data context
        /// and is owned by the hosting window.
        /// </summary>
        private void OnCalibrate(object sender, RoutedEventArgs e)
        {
            var win = new CalibrationWindow();
            win.Owner = Window.GetWindow(this);
            win.DataContext = DataContext;
            win.Show();
        }

        /// <summary>
        /// Uses reflection to read the camera's current Calibration and returns a closure that
        /// writes that captured value back. If the data context is not a VideoCamera, the instance
        /// is null and the closure does nothing.
        /// </summary>
        private Action GetCalibrationAction()
        {
            var instance = this.DataContext as VideoCamera;
            var propertyValue = instance?.GetType()?.GetProperty("Calibration")?.GetValue(instance);

            return () =>
            {
                instance?.GetType()?.GetProperty("Calibration")?.SetValue(instance, propertyValue);
            };
        }

        /// <summary>
        /// Replaces a non-null calibration with a fixed 14-value default, and records the change as
        /// an undoable step. A null calibration is left untouched.
        /// </summary>
        private void OnResetCalib(object sender, MouseButtonEventArgs e)
        {

            if (DataContext is VideoCamera camera && camera.Calibration != null)
            {
                var oldCalibData = GetCalibrationAction();
                camera.Calibration = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0 };
                var newCalibData = GetCalibrationAction();
                Project.UndoRedo.Add(new UndoRedoAction(oldCalibData, newCalibData, "calibration"));
            }
        }

        /// <summary>
        /// Opens the shared context menu at the right-clicked element. Marking the event handled
        /// stops further handling of the click.
        /// </summary>
        private void Border_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is UIElement uiElement)
            {
                var contextMenu = (ContextMenu)Resources["contextMenu"];
                if (contextMenu != null)
                {
                    contextMenu.PlacementTarget = uiElement;
                    contextMenu.IsOpen = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Acts only when the selected item is a string that differs from the camera's current
        /// CameraConfig, so choosing the already active configuration does nothing.
        /// </summary>
        private async void OnConfigChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ensure the sender is a ComboBox and has a SelectedItem.
            if (sender is not ComboBox comboBox ||
               comboBox?.SelectedItem is not string selectedResolution)
            {
                return;
            }


            if (DataContext is VideoCamera camera && camera.CameraConfig != selectedResolution)
            {
                // Call the OnSelectResolution method to change the camera resolution.
                await camera.OnSelectResolution(selectedResolution);
            }
        }

        /// <summary>
        /// Switches devices only when the selected CameraItem differs from camera.Camera.
        /// </summary>
        private async void OnCameraChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ensure the sender is a ComboBox and has a SelectedItem.
            if (sender is not ComboBox comboBox ||
               comboBox?.SelectedItem is not CameraItem camItem)
            {
                return;
            }


            if (DataContext is VideoCamera camera && camera.Camera != camItem)
            {
                // Call the OnSelectCamera method to change the camera device.
                await camera.OnSelectCamera(camItem);
            }
        }

        /// <summary>
        /// Remembers the name on entry, which lets LostFocus detect edits and Escape restore the
        /// text.
        /// </summary>
        private void CameraBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                _originalCameraName = textBox.Text;
            }
        }

        /// <summary>
        /// The commit is skipped while the view is disabled, and also when the text equals the
        /// remembered name.
        /// </summary>
        private void CameraBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.Text != _originalCameraName)
            {
                if (this.IsEnabled)
                {
                    if (DataContext is VideoCamera camera)
                    {
                        // The undo value comes from Owner.Name itself, not from the remembered
                        // text.
                        var oldName = camera.Owner.Name;
                        var newName = textBox.Text;
                        Logger.Log(MessageType.Info, $"Rename Camera to {newName} ");
                        // The undo and redo lambdas call RenameCamera, which looks up the data
                        // context when it runs. They rename whichever camera the view is bound to
                        // at that moment.
                        Project.UndoRedo.Add(
                            new UndoRedoAction(
                                () => RenameCamera(oldName), 
                                () => RenameCamera(newName),
                                $"Rename Camera to {newName}"));
                        camera.Owner.Name = newName;
                        // Updating the remembered name makes any repeated call with the same text
                        // record nothing. This covers Enter followed by a later focus loss.
                        _originalCameraName = newName;
                    }
                }
            }
        }

        private void RenameCamera(string name)
        {
            if (DataContext is VideoCamera camera)
            {
                camera.Owner.Name = name;
            }
        }

        private void CameraBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox textBox)
                {
                    Keyboard.ClearFocus();
                    // Commits directly instead of waiting for a focus event.
                    CameraBox_LostFocus(sender, new RoutedEventArgs());
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                if (sender is TextBox textBox)
                {
                    // Restores the text but keeps focus; the next focus loss sees no change and
                    // records nothing.
                    textBox.Text = _originalCameraName;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Whether a video frame is present decides the action: a frame means the camera is
        /// running, so it is stopped, and otherwise it is started.
        /// </summary>
        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            if (DataContext is VideoCamera camera)
            {
                if(camera.VideoFrame != null)
                {
                    await camera.StopCamera();
                }
                else
                {
                    await camera.StartCamera();
                }
            }
        }
    }

    /// <summary>
    /// One-way converter using the same test as OnActivate: a non-null frame shows the deactivate
    /// resource, and null shows the activate one.
    /// </summary>
    public class VideoFrameToButtonContentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                return Properties.Resources.deactivate;
            }
            else
            {
                return Properties.Resources.activate;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the forward direction is supported.
            throw new NotSupportedException();
        }
    }
}
