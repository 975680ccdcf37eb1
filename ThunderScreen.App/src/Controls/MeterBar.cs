/*
 * A WPF element that draws a horizontal meter from two dependency properties, Level and Peak, read
 * as fractions of its width. OnRender clamps both values to 0..1. It draws the track, then a fill
 * whose brush is picked by level band, then a peak tick. The brushes are static and frozen, so
 * every instance shares the same immutable objects.
 */
using System.Windows;
using System.Windows.Media;

namespace ThunderScreen.App.Controls;

/// <summary>
/// A horizontal level meter: full width track, a gradient fill whose length
/// tracks the level, and a white tick at the recent peak.
/// </summary>
public sealed class MeterBar : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change to Level rerun OnRender without a new layout pass, because
    /// the element's size never depends on the level.
    /// </summary>
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level),
        typeof(double),
        typeof(MeterBar),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PeakProperty = DependencyProperty.Register(
        nameof(Peak),
        typeof(double),
        typeof(MeterBar),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Freeze marks each brush immutable, which lets one static instance serve every meter without
    /// change tracking.
    /// </summary>
    private static readonly Brush Track = Freeze(new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)));
    private static readonly Brush Low = Freeze(new LinearGradientBrush(Color.FromRgb(94, 26, 235), Color.FromRgb(162, 123, 255), 0));
    private static readonly Brush Mid = Freeze(new LinearGradientBrush(Color.FromRgb(139, 92, 255), Color.FromRgb(255, 192, 0), 0));
    private static readonly Brush High = Freeze(new LinearGradientBrush(Color.FromRgb(255, 176, 32), Color.FromRgb(255, 90, 95), 0));
    private static readonly Brush PeakBrush = Freeze(new SolidColorBrush(Color.FromRgb(242, 241, 247)));

    static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }

    public double Level
    {
        get => (double)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public double Peak
    {
        get => (double)GetValue(PeakProperty);
        set => SetValue(PeakProperty, value);
    }

    /// <summary>
    /// Under an unconstrained width, such as inside a horizontal StackPanel, the meter asks for 200
    /// wide, and it always asks for 6 high.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width, 6);

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;

        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, width, height), height / 2, height / 2);

        var level = Math.Clamp(Level, 0, 1);
        // Bands are strict: 0.75 stays Low, 0.8 is Mid and 0.95 is High.
        var fill = level > 0.92 ? High : level > 0.75 ? Mid : Low;
        dc.DrawRoundedRectangle(fill, null, new Rect(0, 0, width * level, height), height / 2, height / 2);

        var peak = Math.Clamp(Peak, 0, 1);
        // Peaks at or below 0.01 draw no tick, so a silent meter shows only the track.
        if (peak > 0.01)
        {
            // The 2-wide tick ends at the peak position, and Math.Max keeps it from starting left
            // of 0. For example, width 200 and peak 0.5 give a tick from 98 to 100.
            dc.DrawRectangle(PeakBrush, null, new Rect(Math.Max(0, width * peak - 2), 0, 2, height));
        }
    }
}
