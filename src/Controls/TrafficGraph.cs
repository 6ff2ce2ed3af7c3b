/*
 * Draws two rate series as a graph. Callers pass download and upload samples, plus the time span
 * they cover, through SetData, which stores them and asks for a repaint. OnRender scales both
 * series to one shared vertical maximum and draws three gridlines with rate labels and a zero
 * baseline. It then hands each series to DrawSeries, which fills the download area with a fading
 * gradient and strokes the upload as a plain line. Time labels along the bottom count back from
 * the full span to "now".
 */
using System;
using System.Windows;
using System.Windows.Media;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Belvozo.Controls;

/// <summary>
/// Custom-rendered traffic graph: gradient-filled download area, upload line,
/// gridlines and axis labels snapped to pixel centres.
/// </summary>
public sealed class TrafficGraph : FrameworkElement
{
    public static readonly DependencyProperty DownBrushProperty =
        DependencyProperty.Register(nameof(DownBrush), typeof(Brush), typeof(TrafficGraph),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(0, 122, 255)),
                FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty UpBrushProperty =
        DependencyProperty.Register(nameof(UpBrush), typeof(Brush), typeof(TrafficGraph),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(255, 149, 0)),
                FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ShowLabelsProperty =
        DependencyProperty.Register(nameof(ShowLabels), typeof(bool), typeof(TrafficGraph),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush DownBrush { get => (Brush)GetValue(DownBrushProperty); set => SetValue(DownBrushProperty, value); }
    public Brush UpBrush { get => (Brush)GetValue(UpBrushProperty); set => SetValue(UpBrushProperty, value); }
    public bool ShowLabels { get => (bool)GetValue(ShowLabelsProperty); set => SetValue(ShowLabelsProperty, value); }

    /// <summary>
    /// The arrays may differ in length, and samples missing from the shorter one are drawn as zero.
    /// </summary>
    private double[] _in = Array.Empty<double>(), _out = Array.Empty<double>();
    private TimeSpan _span = TimeSpan.FromMinutes(5);
    private readonly Typeface _font = new("Segoe UI");

    public void SetData(double[] inRates, double[] outRates, TimeSpan span)
    {
        _in = inRates; _out = outRates; _span = span;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 10 pixels in either direction there is no room for a plot, so nothing is drawn.
        if (w < 10 || h < 10) return;
        // The bottom margin holds the time labels, and the larger top margin leaves room above the
        // highest rate label.
        double left = 0, right = 0, bottom = ShowLabels ? 18 : 0;
        double top = ShowLabels ? 14 : 2;
        double W = w - left, H = h - bottom - top;

        // transparent backing
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        int n = Math.Max(_in.Length, _out.Length);
        // The 1024 floor keeps an empty or all-zero graph from dividing by zero and gives an idle
        // graph a fixed scale. The peak then gets 15% headroom, so a peak of 2000 gives max =
        // 2300.
        double max = 1024;
        for (int i = 0; i < n; i++) max = Math.Max(max, Math.Max(i < _in.Length ? _in[i] : 0, i < _out.Length ? _out[i] : 0));
        max *= 1.15;

        // gridlines + y labels
        var grid = new Pen(new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)), 1);
        grid.Freeze();
        for (int i = 1; i <= 3; i++)
        {
            // Gridlines sit at 1/4, 2/4 and 3/4 of the plot height, counted up from the bottom.
            // With top = 14 and H = 100, i = 1 gives y = 89.
            double y = top + H - H * i / 4;
            dc.DrawLine(grid, new Point(left, Snap(y)), new Point(w - right, Snap(y)));
            if (ShowLabels)
                DrawText(dc, Format.Rate(max * i / 4), left + 4, y - 13, 10, 170);
        }
        // baseline 0
        dc.DrawLine(grid, new Point(left, Snap(top + H)), new Point(w - right, Snap(top + H)));

        // A line needs at least two points, and DrawSeries divides by n - 1.
        if (n >= 2)
        {
            DrawSeries(dc, _in, n, left, top, W, H, max, DownBrush, fill: true);
            DrawSeries(dc, _out, n, left, top, W, H, max, UpBrush, fill: false);
        }

        if (ShowLabels)
        {
            int steps = 5;
            for (int i = 0; i <= steps; i++)
            {
                double x = left + W * i / steps;
                // With a 5-minute span, label i = 2 gets 5 × 0.6 = 3 minutes and shows as "-3m".
                TimeSpan t = _span * (1 - (double)i / steps);
                string lbl = i == steps ? "now" : $"-{FormatSpan(t)}";
                var ft = MakeText(lbl, 10, 170);
                // Clamps the centred label so the first and last labels stay inside the control.
                double x0 = Math.Min(Math.Max(x - ft.Width / 2, left), w - ft.Width);
                dc.DrawText(ft, new Point(x0, h - bottom + 3));
            }
        }
    }

    private void DrawSeries(DrawingContext dc, double[] data, int n, double left, double top,
        double W, double H, double max, Brush brush, bool fill)
    {
        if (fill)
        {
            var geo = new StreamGeometry();
            using (var c = geo.Open())
            {
                double bottomY = top + H;
                // The closed figure starts at the bottom-left corner, runs through every sample
                // and ends at the bottom-right, so the fill reaches down to the baseline.
                c.BeginFigure(new Point(left, bottomY), true, true);
                for (int i = 0; i < n; i++)
                {
                    double v = i < data.Length ? data[i] : 0;
                    double x = left + W * i / (n - 1);
                    // Values above max are clipped to the top edge of the plot.
                    double y = top + H - H * Math.Min(v, max) / max;
                    c.LineTo(new Point(x, y), true, true);
                }
                c.LineTo(new Point(left + W, bottomY), false, false);
            }
            geo.Freeze();
            // A brush that is not solid falls back to a fixed colour for the gradient, while the
            // stroke below still uses the given brush.
            var color = (brush as SolidColorBrush)?.Color ?? Colors.DeepSkyBlue;
            // At an angle of 90 the gradient runs from top to bottom, fading from alpha 0xA0 under
            // the line to 0x10 at the baseline.
            var grad = new LinearGradientBrush(
                Color.FromArgb(0xA0, color.R, color.G, color.B),
                Color.FromArgb(0x10, color.R, color.G, color.B), 90);
            grad.Freeze();
            dc.DrawGeometry(grad, null, geo);
        }
        var pen = new Pen(brush, fill ? 1.5 : 1.75) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        var geo2 = new StreamGeometry();
        using (var c = geo2.Open())
        {
            for (int i = 0; i < n; i++)
            {
                double v = i < data.Length ? data[i] : 0;
                double x = left + W * i / (n - 1);
                double y = top + H - H * Math.Min(v, max) / max;
                // The stroke is an open figure that starts at the first sample, not at the
                // baseline.
                if (i == 0) c.BeginFigure(new Point(x, y), false, false);
                else c.LineTo(new Point(x, y), true, true);
            }
        }
        geo2.Freeze();
        dc.DrawGeometry(null, pen, geo2);
    }

    private static string FormatSpan(TimeSpan t)
    {
        // Picks the largest unit that fits and rounds to a whole number, so 100 minutes fails the
        // day test, passes the hour test and shows as "2h".
        if (t.TotalHours >= 24) return $"{t.TotalDays:0}d";
        if (t.TotalMinutes >= 60) return $"{t.TotalHours:0}h";
        if (t.TotalSeconds >= 60) return $"{t.TotalMinutes:0}m";
        return $"{t.TotalSeconds:0}s";
    }

    /// <summary>
    /// Rounding and then adding 0.5 puts a 1-pixel line on a pixel centre, so it is not smeared
    /// across two rows.
    /// </summary>
    private static double Snap(double v) => Math.Round(v) + 0.5;

    /// <summary>
    /// The text colour is a fixed dark grey with the given alpha, and the DPI value sizes the
    /// glyphs for the current screen.
    /// </summary>
    private FormattedText MakeText(string s, double size, byte alpha)
    {
        return new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, _font, size,
            new SolidColorBrush(Color.FromArgb(alpha, 29, 29, 31)),
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    private void DrawText(DrawingContext dc, string s, double x, double y, double size, byte alpha)
        => dc.DrawText(MakeText(s, size, alpha), new Point(x, y));
}
