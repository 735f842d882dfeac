/*
 * Records undo and redo steps for edits made through the view's vector boxes to a Transform's
 * Position, Rotation and Scale. When an edit starts with a left mouse press, the current value is
 * captured as the undo step. On button release or keyboard focus loss, the new value becomes the
 * redo step, and both go to Project.UndoRedo only if the Transform raised a qualifying change
 * notification in between.
 */
using CalvaVo.Components;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVo
{
    /// <summary>
    /// Interaction logic for TransformView.xaml
    /// </summary>
    public partial class TransformView : UserControl
    {
        /// <summary>
        /// Snapshot taken at the last mouse press; it is not cleared after recording.
        /// </summary>
        Action? _undoAction;
        bool _propertyChanged;

        public TransformView()
        {
            InitializeComponent();
            this.Loaded += OnTransformViewLoaded;
        }

        private void OnTransformViewLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed at once, so the PropertyChanged handler is attached a single time even
            // if the view is loaded again.
            this.Loaded -= OnTransformViewLoaded;

            if (this.DataContext is Transform transform)
            {
                transform.PropertyChanged += (s, arg) =>
                {
                    // The flag stays true only for notifications whose name is not Position,
                    // Rotation, Scale or "Transform"; for those four names it ends false.
                    _propertyChanged = true;
                    if (arg.PropertyName == nameof(Transform.Position) || arg.PropertyName == nameof(Transform.Rotation) || arg.PropertyName == nameof(Transform.Scale) || arg.PropertyName == nameof(Transform))
                        _propertyChanged = false;
                };
            }
        }

        private Action? GetAction(string propertyName)
        {
            var transform = this.DataContext as Transform;
            // The value is read now and held by the closure, and running the action later writes
            // that held value back through reflection, so each action restores the moment it was
            // captured. With no Transform as DataContext the action does nothing.
            var value = transform?.GetType().GetProperty(propertyName)?.GetValue(transform);
            return () => transform?.GetType().GetProperty(propertyName)?.SetValue(transform, value);
        }

        private Action? GetPositionAction()
        {
            return GetAction(nameof(Transform.Position));
        }

        private Action? GetRotationAction()
        {
            return GetAction(nameof(Transform.Rotation));
        }

        private Action? GetScaleAction()
        {
            return GetAction(nameof(Transform.Scale));
        }

        private void RecordActions(Action? redoAction, string name)
        {
            if (_propertyChanged)
            {
                // Cleared before adding, so a later focus loss for the same edit does not record
                // it twice.
                _propertyChanged = false;
                Project.UndoRedo.Add(new Utilities.UndoRedoAction(_undoAction, redoAction, name));
            }
        }

        private void OnPosition_VectorBox_PreviewMouse_LBD(object sender, MouseButtonEventArgs e)
        {
            _propertyChanged = false;
            _undoAction = GetPositionAction();
        }

        private void OnPosition_VectorBox_PreviewMouse_LBU(object sender, MouseButtonEventArgs e)
        {
            var redoAction = GetPositionAction();
            RecordActions(redoAction, "Position changed");
        }

        private void OnRotation_VectorBox_PreviewMouse_LBD(object sender, MouseButtonEventArgs e)
        {
            _propertyChanged = false;
            _undoAction = GetRotationAction();
        }

        private void OnRotation_VectorBox_PreviewMouse_LBU(object sender, MouseButtonEventArgs e)
        {
            var redoAction = GetRotationAction();
            RecordActions(redoAction, "Rotation changed");
        }

        private void OnScale_VectorBox_PreviewMouse_LBD(object sender, MouseButtonEventArgs e)
        {
            _propertyChanged = false;
            _undoAction = GetScaleAction();
        }

        private void OnScale_VectorBox_PreviewMouse_LBU(object sender, MouseButtonEventArgs e)
        {
            var redoAction = GetScaleAction();
            RecordActions(redoAction, "Scale changed");
        }

        private void OnPosition_VectorBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_propertyChanged && _undoAction != null)
            {
                // A keyboard edit is committed as if the mouse had been released; the null event
                // argument is never read.
                OnPosition_VectorBox_PreviewMouse_LBU(sender, null);
            }
        }

        private void OnRotation_VectorBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_propertyChanged && _undoAction != null)
            {
                OnRotation_VectorBox_PreviewMouse_LBU(sender, null);
            }
        }

        private void OnScale_VectorBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_propertyChanged && _undoAction != null)
            {
                OnScale_VectorBox_PreviewMouse_LBU(sender, null);
            }
        }
    }
}
