// Stand-in for MaterialDesignThemes' Card: content on a rounded background.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
        public static readonly DependencyProperty UniformCornerRadiusProperty = DependencyProperty.Register(
            nameof(UniformCornerRadius), typeof(double), typeof(Card),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double UniformCornerRadius
        {
            get => (double)GetValue(UniformCornerRadiusProperty);
            set => SetValue(UniformCornerRadiusProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Draws only a rounded Background fill with no shadow, unlike MaterialDesignThemes'
            // Card, which casts one.
            drawingContext.DrawRoundedRectangle(Background, null, new Rect(RenderSize), UniformCornerRadius, UniformCornerRadius);
        }
    }
}
