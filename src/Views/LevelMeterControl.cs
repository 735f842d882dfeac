/*
 * Draws the meter directly in OnRender. Level is clamped to 0..1 and sets how many of SegmentCount
 * equal-width blocks are lit, counted from the left. Each block's colour comes from its position
 * in the green, yellow or red zone. All three properties are flagged AffectsRender, so setting any
 * of them triggers a redraw. The brushes are static and frozen once for all instances.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaVo.Views;

/// <summary>
/// A retro VU-style level meter drawn as a row of block segments.
/// Low = green, mid = yellow, high = red; unlit segments are dimmed.
/// </summary>
public class LevelMeterControl : Control
{
    /// <summary>
    /// Read as a float fraction of full scale; out-of-range values are clamped only while drawing,
    /// not when set.
    /// </summary>
    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(float), typeof(LevelMeterControl),
            new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Values below 1 are drawn as a single segment.
    /// </summary>
    public static readonly DependencyProperty SegmentCountProperty =
        DependencyProperty.Register(nameof(SegmentCount), typeof(int), typeof(LevelMeterControl),
            new FrameworkPropertyMetadata(24, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SegmentGapProperty =
        DependencyProperty.Register(nameof(SegmentGap), typeof(double), typeof(LevelMeterControl),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public float Level
    {
        get => (float)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public int SegmentCount
    {
        get => (int)GetValue(SegmentCountProperty);
        set => SetValue(SegmentCountProperty, value);
    }

    public double SegmentGap
    {
        get => (double)GetValue(SegmentGapProperty);
        set => SetValue(SegmentGapProperty, value);
    }

    // VU color zones (lit and dimmed variants)
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(0x40, 0xD0, 0x40));
    private static readonly Brush YellowBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0x20));
    private static readonly Brush RedBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0x30, 0x30));
    private static readonly Brush DimGreenBrush = new SolidColorBrush(Color.FromRgb(0x15, 0x40, 0x15));
    private static readonly Brush DimYellowBrush = new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x10));
    private static readonly Brush DimRedBrush = new SolidColorBrush(Color.FromRgb(0x40, 0x12, 0x12));

    /// <summary>
    /// Freezing makes the shared brushes read-only, so every instance can use them without change
    /// tracking.
    /// </summary>
    static LevelMeterControl()
    {
        GreenBrush.Freeze();
        YellowBrush.Freeze();
        RedBrush.Freeze();
        DimGreenBrush.Freeze();
        DimYellowBrush.Freeze();
        DimRedBrush.Freeze();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        int segmentCount = Math.Max(1, SegmentCount);
        double gap = SegmentGap;
        double totalWidth = ActualWidth;
        double totalHeight = ActualHeight;

        // Nothing is drawn until layout has given the control a size.
        if (totalWidth <= 0 || totalHeight <= 0) return;

        // Compute segment dimensions
        double segmentWidth = (totalWidth - (gap * (segmentCount - 1))) / segmentCount;
        // If the gaps use up the width, segments stay one unit wide and run past the right edge.
        if (segmentWidth < 1) segmentWidth = 1;

        // Determine how many segments are lit
        float level = Math.Clamp(Level, 0f, 1f);
        // Rounds to the nearest segment. With 24 segments, level 0.52 gives 12.48 + 0.5 = 12.98,
        // which lights 12; level 0.53 gives 13.22, which lights 13.
        int litSegments = (int)(level * segmentCount + 0.5f);

        // Threshold boundaries: green ends at 60%, yellow at 80%, red above 80%
        int greenEnd = (int)(segmentCount * 0.6);
        // With 24 segments, green is 0–13 (14.4 → 14), yellow is 14–18 (19.2 → 19) and red is
        // 19–23. With one segment both bounds are 0, so the single block is red.
        int yellowEnd = (int)(segmentCount * 0.8);

        for (int i = 0; i < segmentCount; i++)
        {
            double x = i * (segmentWidth + gap);
            bool isLit = i < litSegments;

            Brush brush;
            if (i < greenEnd)
                brush = isLit ? GreenBrush : DimGreenBrush;
            else if (i < yellowEnd)
                brush = isLit ? YellowBrush : DimYellowBrush;
            else
                brush = isLit ? RedBrush : DimRedBrush;

            // Each block spans the full height and has no outline pen.
            dc.DrawRectangle(brush, null, new Rect(x, 0, segmentWidth, totalHeight));
        }
    }
}
