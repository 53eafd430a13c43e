/*
 * Builds a two-column gauge: a square ring on the left and a value and caption stack on the right.
 * The ring is a grey track ellipse with a coloured arc path drawn on top of it. SetRatio rebuilds
 * the arc geometry from a ratio and the size fixed at construction.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdavel.Scada.Views;

/// <summary>Halka biçimli gösterge.</summary>
public sealed class RingGauge : Grid
{
    /// <summary>
    /// Stroke thickness 12 matches the track ellipse, so the arc lies exactly over the track.
    /// </summary>
    private readonly Path arc = new() { StrokeThickness = 12, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    public TextBlock ValueText { get; } = Ui.Text("—", 26, FontWeights.Bold, "#0C1929");
    public TextBlock CaptionText { get; }
    private readonly double size;

    public RingGauge(string caption, string color, double size = 120)
    {
        this.size = size;
        ColumnSpacing = 16;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // zemin halkası + ilerleme yayı
        Grid ringHost = new() { Width = size, Height = size };
        ringHost.Children.Add(new Ellipse { Stroke = Ui.B("#E8EEF4"), StrokeThickness = 12, Margin = new Thickness(0) });
        arc.Stroke = Ui.B(color);
        ringHost.Children.Add(arc);
        Children.Add(ringHost);

        StackPanel label = new() { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        label.Children.Add(ValueText);
        CaptionText = Ui.Text(caption, 13, FontWeights.SemiBold, "#5A6B7D");
        label.Children.Add(CaptionText);
        SetColumn(label, 1);
        Children.Add(label);
        // Starts with no arc drawn until a real ratio arrives.
        SetRatio(0);
    }

    /// <summary>Renk değişimi.</summary>
    public void SetColor(string color) => arc.Stroke = Ui.B(color);

    /// <summary>0–1 oranı → yay çizimi (saat 12 yönünden başlar, saat yönünde).</summary>
    public void SetRatio(double ratio)
    {
        // NaN becomes 0. The upper clamp keeps the end point from meeting the start point, which
        // would make the arc degenerate.
        ratio = System.Math.Clamp(double.IsNaN(ratio) ? 0 : ratio, 0, 0.9999);
        // The radius is inset by the stroke thickness so the stroke stays inside the square. The
        // square host lets cx serve as both centre coordinates.
        double r = (size - 12) / 2, cx = size / 2;
        if (ratio <= 0.001) { arc.Data = null; return; }
        double angle = ratio * 2 * System.Math.PI;
        // For a ratio of 0.25, the angle is π/2 and the end is (cx+r, cx), the three o'clock
        // point.
        Windows.Foundation.Point end = new(cx + r * System.Math.Sin(angle), cx - r * System.Math.Cos(angle));
        PathFigure figure = new()
        {
            StartPoint = new Windows.Foundation.Point(cx, cx - r),
            IsClosed = false,
            Segments = new PathSegmentCollection { new ArcSegment { Point = end, Size = new Windows.Foundation.Size(r, r), IsLargeArc = ratio > 0.5, SweepDirection = SweepDirection.Clockwise } }
        };
        arc.Data = new PathGeometry { Figures = new PathFigureCollection { figure } };
    }
}
