// Stand-in for MaterialDesignThemes' PackIcon: draws the icon of the same name from Material.Icons.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        static PackIcon()
        {
            ForegroundProperty.OverrideMetadata(typeof(PackIcon),
                new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
        }

        /// <summary>Path data of the kind on Material Design's 24 x 24 grid, or null when Material.Icons lacks it.</summary>
        public static Geometry GetGeometry(PackIconKind kind)
        {
            if (!Enum.TryParse(kind.ToString(), out MaterialIconKind iconKind))
                return null;
            string data = MaterialIconDataProvider.GetData(iconKind);
            return string.IsNullOrEmpty(data) ? null : Geometry.Parse(data);
        }

        protected override Size MeasureOverride(Size constraint) => new Size(16, 16);

        protected override Size ArrangeOverride(Size arrangeBounds) => arrangeBounds;

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
            Geometry geometry = GetGeometry(Kind);
            if (geometry == null)
                return;
            // Scales the 24-unit grid by the smaller side and draws from the top-left corner. A
            // non-square icon is therefore not centred, unlike MaterialDesignThemes, whose
            // template fits it in a Viewbox.
            double scale = Math.Min(RenderSize.Width, RenderSize.Height) / 24;
            drawingContext.PushTransform(new ScaleTransform(scale, scale));
            drawingContext.DrawGeometry(Foreground, null, geometry);
            drawingContext.Pop();
        }
    }
}
