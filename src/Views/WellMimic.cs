/*
 * Builds a fixed 1100×300 canvas diagram of a well line and exposes helpers to fill it with
 * values. The constructor only prepares brushes and an empty Root. Build clears Root and lays out
 * the whole scene from left to right: pipe, flanges, animated flow paths, pump glow, pump and
 * meter images, well tank, destination tank and three badges. Build stores the elements it creates
 * in fields that later updates reach. SetWater, SetBadge and Volume turn readings into fill
 * heights, badge text and colours.
 */
using Obdavel.Scada.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Shape = Microsoft.UI.Xaml.Shapes.Shape;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdavel.Scada.Views;

/// <summary>
/// Top-down well water line (1100×300, native coords): well tank, pump, flow meter,
/// destination tank and value badges.
/// </summary>
public sealed class WellMimic
{
    /// <summary>
    /// Native drawing size; every coordinate below is absolute within this box and Root is sized to
    /// it.
    /// </summary>
    public const double W = 1100, H = 300;
    public Canvas Root { get; }

    private readonly LinearGradientBrush waterBrush;
    private readonly LinearGradientBrush grayWater;
    private Water? well, dest;
    private Image? tankImg, pumpImg, fmImg, destImg;
    private Ellipse? glow;
    private Path? halo, core;
    private Storyboard? flowSb;
    private bool flowOn;
    private TextBlock? lvl, lvlCap, destLvl, destName;
    /// <summary>
    /// Each badge keeps its border plus its value and unit text blocks, so SetBadge can restyle and
    /// retext it without searching the tree.
    /// </summary>
    private (Border b, TextBlock val, TextBlock un) bHz, bDebi, bTot;
    private bool destHasDevice;
    /// <summary>
    /// State the scene last showed; Update sets only what differs from it, and Build clears it so
    /// a new scene is filled in full.
    /// </summary>
    private WellMimicState? last;

    private const double NozY = 0.574, NozL = 0.11, NozR = 0.891;
    private const double Gx1 = 0.25, Gx2 = 0.75, Gy1 = 0.245, Gy2 = 0.775;
    private const string Tag = "#5B6B7D";
    /// <summary>
    /// Share of the font size between the text top and its baseline; T subtracts size × BaseK so
    /// the y it is given acts as a baseline.
    /// </summary>
    private const double BaseK = 0.98;

    public WellMimic()
    {
        waterBrush = Ui.Gradient(0, 0, 1, 0,
            (0.00, "#0B4F8A"), (0.22, "#1D8FE0"), (0.50, "#3FB8FF"), (0.78, "#1D8FE0"), (1.00, "#0B4F8A"));
        grayWater = Ui.Gradient(0, 0, 1, 0, (0.0, "#64748B"), (0.5, "#A8B5C4"), (1.0, "#64748B"));
        // Holds true until the first Build replaces it with the caller's value.
        destHasDevice = true;
        Root = new Canvas { Width = W, Height = H };
    }

    // per-asset image size, pipe line ratio and pipe diameter in the image
    private sealed record PartSpec(double W, double H, double Py, double Pd);
    /// <summary>
    /// Pipe centre at 0.571 of the image height, and a 30-unit pipe diameter in the image's own
    /// pixels.
    /// </summary>
    private static readonly PartSpec Pompa = new(184, 170, 0.571, 30);
    private static readonly PartSpec Debi = new(638, 436, 0.661, 146);

    private sealed record Box(double X1, double X2, double Y, double W, double H);

    /// <summary>
    /// Gy1 and Gy2 are the canvas y of the glass top and bottom, the range SetWater maps 0–100 %
    /// into.
    /// </summary>
    private sealed class Water
    {
        public Rectangle Fill = null!, Hi = null!;
        public double Gy1, Gy2;
    }

    /// <summary>
    /// Rounds to one decimal with Math.Round's default midpoint rule, which keeps layout
    /// coordinates tidy.
    /// </summary>
    private static double R1(double v) => Math.Round(v * 10) / 10;

    /// <summary>
    /// Adding to Root in call order sets the z-order, so later elements draw above earlier ones.
    /// </summary>
    private void Put(UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); Root.Children.Add(e); }

    private Image Im(string file, double x, double y, double w, double h)
    {
        var img = new Image { Source = Ui.Img(file), Width = w, Height = h, Stretch = Stretch.Fill, IsHitTestVisible = false };
        Put(img, x, y);
        return img;
    }

    /// <summary>Scales a device to the pipe diameter and anchors its pipe line
    /// on the pipe. Width from the image ratio (no distortion).</summary>
    private static Box BoxOf(PartSpec a, double x, double cy, double d)
    {
        // Scale is pipe diameter over image pipe diameter. For Pompa at d = 26: s ≈ 0.867, w =
        // 159.5, h = 147.3, and with cy = 158.8 the top is R1(158.8 − 0.571 × 147.3) = 74.7.
        var s = d / a.Pd; var w = R1(a.W * s); var h = R1(a.H * s);
        return new Box(x, x + w, R1(cy - a.Py * h), w, h);
    }

    private TextBlock T(double x, double yBase, string text, double size, Windows.UI.Text.FontWeight weight, string color, char anchor = 's', int spacing = 0, double width = 300)
    {
        var tb = new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = Ui.B(color), CharacterSpacing = spacing, TextWrapping = TextWrapping.NoWrap, IsHitTestVisible = false };
        double left = x;
        // 'm' centres the text in a box of the given width around x; any other anchor keeps x as
        // the left edge.
        if (anchor == 'm') { tb.Width = width; tb.TextAlignment = TextAlignment.Center; left = x - width / 2; }
        Put(tb, left, yBase - size * BaseK);
        return tb;
    }

    private Water Tank(double x, double y, double s, out Image img)
    {
        // The glass is the middle half of a square image of side s. For the well at (34, 44, 200)
        // this gives x 84, width 100, top 93 and bottom 199.
        double inX = R1(x + Gx1 * s), inW = R1(0.5 * s), top = R1(y + Gy1 * s), bot = R1(y + Gy2 * s);
        var glass = new Rectangle { Width = inW, Height = bot - top }; glass.Fill = Ui.B("#C9D9E7"); glass.IsHitTestVisible = false;
        Put(glass, inX, top);
        // Fill starts at zero height on the glass bottom and is added before the highlight and
        // frame, so both draw over it.
        var fill = new Rectangle { Width = inW, Height = 0 }; fill.Fill = waterBrush; fill.IsHitTestVisible = false;
        Put(fill, inX, bot);
        var high = new Rectangle { Width = inW, Height = 3 }; high.Fill = Ui.B("#BDF3FF", 0.75); high.IsHitTestVisible = false;
        Put(high, inX, bot); // z-order: above the fill, under the frame
        img = Im("tank.png", x, y, s, s);
        return new Water { Fill = fill, Hi = high, Gy1 = top, Gy2 = bot };
    }

    /// <summary>Sets the fill level; at 100 % the surface sits 4 px below the glass top.</summary>
    private static void SetWater(Water wt, double pct)
    {
        // NaN counts as empty, and values outside 0–100 are clamped before the mapping.
        pct = Math.Clamp(double.IsNaN(pct) ? 0 : pct, 0, 100);
        // For the well glass 93–199 at 50 %: fy = 199 − 0.5 × 102 = 148, so the fill is 51 tall
        // and the highlight line sits at 147.
        double fy = wt.Gy2 - pct / 100 * (wt.Gy2 - wt.Gy1 - 4);
        Canvas.SetTop(wt.Fill, fy);
        wt.Fill.Height = Math.Max(0, wt.Gy2 - fy);
        Canvas.SetTop(wt.Hi, fy - 1);
    }

    private void Floor(double cx, double cy, double rx, double ry)
    {
        var br = new RadialGradientBrush();
        // Fades from a tinted colour at the centre to fully transparent at the rim, which gives a
        // soft ground shadow.
        br.GradientStops.Add(new GradientStop { Offset = 0, Color = Ui.C("#590C1929") });
        br.GradientStops.Add(new GradientStop { Offset = 1, Color = Ui.C("#000C1929") });
        var e = new Ellipse { Width = rx * 2, Height = ry * 2 }; e.Fill = br; e.IsHitTestVisible = false;
        Put(e, cx - rx, cy - ry);
    }

    private (Border b, TextBlock val, TextBlock un) Badge(double cx, double y, double w, string caption)
    {
        var val = new TextBlock { Text = "—", FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Ui.B("#0C1929"), VerticalAlignment = VerticalAlignment.Bottom };
        var un = new TextBlock { Text = "", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.B(Tag), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(5, 0, 0, 3) };
        var valRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        valRow.Children.Add(val); valRow.Children.Add(un);
        var cap = new TextBlock { Text = caption, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Ui.B(Tag), CharacterSpacing = 60, HorizontalAlignment = HorizontalAlignment.Center };
        var stack = new StackPanel { Spacing = 0 }; stack.Children.Add(cap); stack.Children.Add(valRow);
        var br = new Border
        {
            Width = w, Child = stack, Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(12),
            Background = Ui.B("#F2FFFFFF"), BorderBrush = Ui.B("#D6E4EF"), BorderThickness = new Thickness(1.5),
            IsHitTestVisible = false
        };
        Put(br, cx - w / 2, y);
        return (br, val, un);
    }

    /// <summary>Lays out the well line towards the destination <paramref name="hedef"/>.</summary>
    public void Build(string hedef, bool hasDestDevice)
    {
        // Stops any earlier animation and clears Root, so calling Build again replaces the scene
        // instead of stacking a second one.
        flowSb?.Stop(); flowOn = false; last = null;
        Root.Children.Clear();
        destHasDevice = hasDestDevice;

        var title = new TextBlock { TextWrapping = TextWrapping.NoWrap, IsHitTestVisible = false };
        title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "KUYU HATTI", FontSize = 15, FontWeight = FontWeights.Black, Foreground = Ui.B("#0C1929"), CharacterSpacing = 130 });
        title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "     Kuyu → pompa → debimetre → " + hedef, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.B(Tag) });
        Put(title, 18, 14);

        double py = R1(158.8);
        double x0 = 210.2, xEnd = 904.92;
        // Gives the destination tank top as about 60.07. With size 172 its inner glass is centred
        // on x 970, the x its labels use.
        double destTop = py - 98.728;
        PathGeometry Geo()
        {
            var g = new PathGeometry();
            g.Figures = new PathFigureCollection {
                new PathFigure { StartPoint = new Point(x0, py), IsClosed = false,
                    Segments = new PathSegmentCollection { new LineSegment { Point = new Point(xEnd, py) } } } };
            return g;
        }

        // The pump and meter are both scaled to the 26-unit pipe and chained with fixed gaps. The
        // meter starts 86 after the pump's right edge.
        var pump = BoxOf(Pompa, x0 + 74, py, 26);
        var dBox = BoxOf(Debi, pump.X2 + 86, py, 26);

        Im("boru.png", x0, py - 13, xEnd - x0, 26);
        // Each flange is 0.4 × 26 wide and 1.8 × 26 tall, and the offsets centre it on fx and on
        // the pipe line.
        foreach (double fx in new[] { x0 + 16, pump.X1 - 18, dBox.X2 + 22, xEnd - 18 })
            Im("flans.png", fx - 13 * 0.4, py - 23.4, 10.4, 46.8);

        // flow: wide translucent halo under a narrow core
        halo = FlowPath(Geo(), Ui.B("#0EA5E9", 0.25), 10);
        // Each path gets its own geometry instance from Geo().
        core = FlowPath(Geo(), Ui.B("#0284C7"), 4);
        Root.Children.Add(halo); Root.Children.Add(core);
        flowSb = new Storyboard();
        foreach (var (p, th) in new (Path p, double th)[] { (halo, 10), (core, 4) })
        {
            // Dash lengths are in stroke-thickness units, so both paths have 10 px dashes with 14
            // px gaps. Moving the offset by 24/th shifts the pattern one full 24 px period every
            // 0.9 s. The loop therefore repeats seamlessly and the two paths stay in step.
            var an = new DoubleAnimation { From = 0, To = -24 / th, Duration = new Duration(TimeSpan.FromSeconds(0.9)), RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true };
            Storyboard.SetTarget(an, p); Storyboard.SetTargetProperty(an, "StrokeDashOffset");
            flowSb.Children.Add(an);
        }
        var gl = new RadialGradientBrush();
        gl.GradientStops.Add(new GradientStop { Offset = 0, Color = Ui.C("#7322D3EE") });
        gl.GradientStops.Add(new GradientStop { Offset = 1, Color = Ui.C("#0022D3EE") });
        glow = new Ellipse { Width = pump.W * 1.3, Height = pump.H * 1.0, Fill = gl, Opacity = 0, IsHitTestVisible = false };
        // Width is 1.3 × pump width and the left is the pump centre minus 0.65 × width, which
        // centres the ellipse on the pump.
        Put(glow, (pump.X1 + pump.X2) / 2 - pump.W * 0.65, py + 6 - pump.H * 0.5);

        // pump + meter with floor shadows (cx = box centers)
        Floor((pump.X1 + pump.X2) / 2, pump.Y + pump.H - 4, pump.W * 0.42, 7);
        pumpImg = Im("pompa.png", pump.X1, pump.Y, pump.W, pump.H);
        fmImg = Im("debimetre.png", dBox.X1, dBox.Y, dBox.W, dBox.H);

        T((pump.X1 + pump.X2) / 2, pump.Y - 4, "POMPA", 12, FontWeights.ExtraBold, Tag, 'm', 100, 160);
        T((dBox.X1 + dBox.X2) / 2, dBox.Y - 4, "DEBİMETRE", 12, FontWeights.ExtraBold, Tag, 'm', 100, 160);

        Floor(134, 240, 72, 8);
        // The square image of side 200 puts the glass centre at x 134, where the level texts below
        // are centred.
        well = Tank(34, 44, 200, out tankImg);

        lvl = T(134, 156, "", 30, FontWeights.Black, "#FFFFFF", 'm', 0, 150);
        lvlCap = T(134, 174, "KUYU SEVİYESİ", 10.5, FontWeights.Bold, "#E6FFFFFF", 'm', 60, 150);

        // destination tank
        Floor(970, destTop + 172 - 4, 172 * 0.36, 7);
        dest = Tank(884, destTop, 172, out destImg);
        destName = T(970, destTop - 4, Fmt.Upper(hedef), 13.5, FontWeights.ExtraBold, "#0C1929", 'm', 60, 220);
        destLvl = T(970, destTop + 172 * 0.570, "", 22, FontWeights.Black, "#FFFFFF", 'm', 0, 140);

        bHz = Badge((pump.X1 + pump.X2) / 2, 236, 168, "FREKANS");
        bDebi = Badge((dBox.X1 + dBox.X2) / 2, 236, 180, "POMPA DEBİSİ");
        // The total badge is centred between the meter's right edge and the pipe end, nudged 6 to
        // the right.
        bTot = Badge((dBox.X2 + xEnd) / 2 + 6, 236, 190, "TOPLAM SU");
    }

    private static Path FlowPath(Microsoft.UI.Xaml.Media.Geometry g, Microsoft.UI.Xaml.Media.Brush stroke, double thick)
    {
        // The dash array is divided by the thickness so the on-screen dash lengths match for both
        // widths.
        var p = new Path { Data = g, Stroke = stroke, StrokeThickness = thick, StrokeDashArray = new DoubleCollection { 10 / thick, 14 / thick }, StrokeDashCap = PenLineCap.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Opacity = 0, IsHitTestVisible = false };
        return p;
    }

    // ---- data ---------------------------------------------------------------

    private static void SetBadge((Border b, TextBlock val, TextBlock un) b, double? v, int dec, string unit, bool gray, bool active)
    {
        // Uses the N format with dec decimals under Fmt.TR. A null reading shows a dash and clears
        // the unit.
        b.val.Text = v is double d ? d.ToString($"N{dec}", Fmt.TR) : "—";
        b.un.Text = v is null ? "" : unit;
        BadgeLook(b.b, b.val, gray, active);
    }

    /// <summary>
    /// Badge colours, shared with DepotMimic. Gray takes priority over active for the value colour.
    /// Active alone also changes the border and background.
    /// </summary>
    internal static void BadgeLook(Border card, TextBlock val, bool gray, bool active)
    {
        val.Foreground = Ui.B(gray ? "#94A3B8" : active ? "#0E7490" : "#0C1929");
        card.BorderBrush = Ui.B(active ? "#7DD3FC" : "#D6E4EF");
        card.Background = Ui.B(active ? "#F2F0F9FF" : "#F2FFFFFF");
    }

    /// <summary>Fills the scene Build laid out with <paramref name="s"/>, setting only what changed
    /// since the last call; before Build there is nothing to fill.</summary>
    public void Update(WellMimicState s)
    {
        if (well == null || dest == null || s == last) return;
        var o = last; last = s;
        // Offline wins over fault, and a fault stops the flow even if the run flag is still set.
        bool gray = !s.Online, fault = s.Online && s.Fault, run = s.Online && s.Running && !fault;
        bool look = o == null || o.Online != s.Online || o.Running != s.Running || o.Fault != s.Fault;
        if (o == null || o.Online != s.Online)
        {
            // Offline: grey images and grey water, the last level stays readable.
            pumpImg!.Source = Ui.Img(gray ? "pompa-gri.png" : "pompa.png");
            fmImg!.Source = Ui.Img(gray ? "debimetre-gri.png" : "debimetre.png");
            tankImg!.Source = Ui.Img(gray ? "tank-gri.png" : "tank.png");
            pumpImg.Opacity = fmImg.Opacity = gray ? 0.5 : 1;
            tankImg.Opacity = gray ? 0.55 : 1;
            well.Fill.Fill = gray ? grayWater : waterBrush;
        }
        if (o == null || o.WellPct != s.WellPct)
        {
            // An unknown level shows an empty glass and a grey dash.
            SetWater(well, s.WellPct ?? 0);
            lvl!.Text = s.WellPct is double w ? "%" + Fmt.N(w, 0) : "—";
            lvl.Foreground = Ui.B(s.WellPct is null ? "#94A3B8" : "#FFFFFF");
        }
        if (o == null || o.DestPct != s.DestPct || o.DestHasDevice != s.DestHasDevice)
        {
            // A destination without a device is drawn as the grey tank, empty.
            destImg!.Source = Ui.Img(s.DestHasDevice ? "tank.png" : "tank-gri.png");
            destImg.Opacity = s.DestHasDevice ? 1 : 0.55;
            double? d = s.DestHasDevice ? s.DestPct : null;
            SetWater(dest, d ?? 0);
            destLvl!.Text = d is double v ? "%" + Fmt.N(v, 0) : "—";
            destLvl.Foreground = Ui.B(d is null ? "#94A3B8" : "#FFFFFF");
        }
        if (look)
        {
            if (run != flowOn)
            {
                flowOn = run;
                halo!.Opacity = core!.Opacity = run ? 1 : 0;
                if (run) flowSb!.Begin(); else flowSb!.Stop();
            }
            // The glow around the pump: cyan while running, red on a fault, hidden otherwise.
            var stops = ((RadialGradientBrush)glow!.Fill).GradientStops;
            stops[0].Color = Ui.C(fault ? "#8CEF4444" : "#7322D3EE");
            stops[1].Color = Ui.C(fault ? "#00EF4444" : "#0022D3EE");
            glow.Opacity = fault ? 1 : run ? 0.85 : 0;
        }
        if (look || o!.Hz != s.Hz) SetBadge(bHz, s.Hz, 1, "Hz", gray, run);
        if (look || o!.Debi != s.Debi) SetBadge(bDebi, s.Debi, 1, "m³/h", gray, run);
        if (look || o!.TotalL != s.TotalL)
        {
            SetBadge(bTot, s.TotalL, 0, "", gray, run);
            (bTot.val.Text, bTot.un.Text) = Volume(s.TotalL);
        }
    }

    /// <summary>Daily/total water: L below 1000, m³ above (one decimal; whole ≥100k).</summary>
    public static (string val, string unit) Volume(double? litre)
    {
        if (litre is not double l) return ("—", "");
        // The negated test also sends NaN and negative values here. For example, 999 stays in
        // litres with no decimals.
        if (!(l >= 1000)) return (l.ToString("N0", Fmt.TR), "L");
        double m = l / 1000;
        // 12,345 L becomes 12.3 m³ with one decimal. From 100,000 L, such as 150,000 L giving 150
        // m³, whole numbers are shown.
        return (m.ToString(l >= 100_000 ? "N0" : "N1", Fmt.TR), "m³");
    }
}
