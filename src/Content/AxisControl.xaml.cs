/*
 * Provides a square two-axis pad whose Value is a vector inside the unit circle, with X to the
 * right and Y upward. Dragging with the left button captures the mouse and maps each position to
 * Value. The property callback then raises ValueChanged and moves the thumb, so set and dragged
 * values go the same way. Measure and arrange force a square, and OnReset returns the value to the
 * origin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVo.Content
{
    public partial class AxisControl : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a bound source is updated while the pad is dragged.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(Vector), typeof(AxisControl),
            new FrameworkPropertyMetadata(new Vector(0, 0),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public Vector Value
        {
            get { return (Vector)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<Vector> ValueChanged;

        private bool _isDragging = false;

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (AxisControl)d;
            control.ValueChanged?.Invoke(control, new RoutedPropertyChangedEventArgs<Vector>((Vector)e.OldValue, (Vector)e.NewValue));
            control.UpdateThumbVisualPosition();
        }

        public AxisControl()
        {
            InitializeComponent();
        }

        private void TouchArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDragging = true;
            TouchArea.CaptureMouse();
            UpdateValueFromMouse(e.GetPosition(TouchArea));
        }

        private void TouchArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                UpdateValueFromMouse(e.GetPosition(TouchArea));
            }
        }

        private void TouchArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                _isDragging = false;
            }
            // Capture is released even when no drag was active.
            TouchArea.ReleaseMouseCapture();
        }

        private void UpdateValueFromMouse(Point mousePos)
        {
            Vector center = new Vector(TouchArea.ActualWidth / 2, TouchArea.ActualHeight / 2);
            Point relativePosition = mousePos - center;

            // Offsets are divided by half the pad size to give -1 to 1 on each axis, and Y is
            // negated because screen Y grows downward; on a 200×200 pad, (150, 50) gives (0.5,
            // 0.5), while the corner (200, 0) gives (1, 1), which the next step shrinks to about
            // (0.707, 0.707).
            Vector newValue = new Vector(relativePosition.X / center.X, relativePosition.Y / -center.Y);
            if (newValue.LengthSquared > 1)
                newValue.Normalize();

            Value = new Vector(newValue.X, newValue.Y);
        }

        private void UpdateThumbVisualPosition()
        {
            if (ThumbTransform != null)
            {
                // Reverses the mapping in UpdateValueFromMouse, scaling back by half the pad size.
                ThumbTransform.X = Value.X * TouchArea.ActualWidth / 2;
                ThumbTransform.Y = -Value.Y * TouchArea.ActualHeight / 2;
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Repositioned on resize because the thumb offset depends on the current pad size.
            UpdateThumbVisualPosition();
        }
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            double size = Math.Min(arrangeBounds.Width, arrangeBounds.Height);
            return base.ArrangeOverride(new Size(size, size));
        }

        protected override Size MeasureOverride(Size constraint)
        {
            double size = Math.Min(constraint.Width, constraint.Height);
            return base.MeasureOverride(new Size(size, size));
        }

        void OnReset(object sender, MouseButtonEventArgs e)
        {
            Value = new Vector(0, 0);
        }
    }
}
