/*
 * Draws a fixed 1030 by 440 canvas picture of a pumping-station tank and keeps references to the
 * elements that later show live data. The constructor only prepares brushes and an empty Root.
 * Build(depotName) must run before anything appears; running it again stops every storyboard,
 * clears the flow flags and redraws from scratch. Drawing order is z-order: each Put appends to a
 * panel, so later elements cover earlier ones. The tank window is a second full-size canvas
 * clipped to the window rectangle, so its contents use the same pixel coordinates as Root, and
 * flow lines stay invisible until SetFlow turns them on.
 */
using System;
using Obdavel.Scada.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.Text;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdavel.Scada.Views;

/// <summary>
/// Pompa istasyonu (depo) sinoptiği — yatay silindirik depo, yarı saydam su penceresi,
/// sayaç PNG'leri ve ölçüm rozetleri. 1030×440, x/y = tuval pikseli; geçersiz ölçüm "—".
/// </summary>
public sealed class DepotMimic
{
    public const double W = 1030, H = 440;

    // Taban çizgisinden üst kenara: FontSize × BaseK.
    private const double BaseK = 0.98;

    private const string Tag = "#5B6B7D"; // caption/secondary gri

    // Silindir geometrisi
    private const double L = 230, R = 520, Cx = 375, Rx = 145, Ry = 24;
    /// <summary>
    /// L and R are the barrel's side edges, Cx is their midpoint and Rx is half their 290 px span,
    /// so any cap arc with radius Rx runs exactly from one side to the other as a half ellipse;
    /// TopY and BotY are the cap centre lines.
    /// </summary>
    private const double TopY = 96, BotY = 350; // üst/alt kapak elips merkezleri
    /// <summary>
    /// The window spans x 278 to 472 and y 132 to 344; LevelY maps 0 to 100 % onto y 344 up to 138,
    /// which is 6 px below the window top.
    /// </summary>
    private const double WinX = 278, WinW = 194, WinTop = 132, WinBot = 344;
    /// <summary>
    /// InY and OutY are the pipe axis heights; D is the pipe diameter used for the pipe images and
    /// to scale the meter images in BoxOf.
    /// </summary>
    private const double InY = 126, OutY = 322, D = 22;

    /// <summary>
    /// Created once in the constructor rather than in Build, so every rebuild reuses the same brush
    /// instances.
    /// </summary>
    private readonly LinearGradientBrush waterBrush, grayWater, surfaceBrush, graySurface;
    /// <summary>
    /// Build places this canvas at Root's origin with Root's size, so children put on it use Root
    /// coordinates and only the clipped window area shows.
    /// </summary>
    private Canvas inner;
    private Path waterBody;
    private Ellipse surface, shimmer;
    private Path stream;
    private Storyboard animSb, inSb, outSb, dozSb;
    private Path inHalo, inCore, outHalo, outCore, dozLine;
    /// <summary>
    /// Each flag records whether its flow is currently shown; SetFlow compares against it, so
    /// repeated updates with the same state do not restart the storyboard.
    /// </summary>
    private bool inOn, outOn, dozOn, streamOn;
    private TextBlock pct, pctShadow, pctCap, name;
    private Polygon pointer;
    private Rectangle klorLiquid, door;
    private Border klorChip, kapiChip, tasmaChip;
    private TextBlock klorChipText;
    private (Border card, TextBlock v, TextBlock unit, TextBlock source) bIn, bOut, bTot;
    /// <summary>
    /// State the scene last showed; Update sets only what differs from it, and Build clears it so
    /// a new scene is filled in full.
    /// </summary>
    private DepotMimicState? last;

    public Canvas Root { get; }

    public DepotMimic()
    {
        waterBrush = Ui.Gradient(0,0,1,0,(0,"#08406E"),(.28,"#1677C4"),(.5,"#33A4EC"),(.74,"#1677C4"),(1,"#073A63"));
        grayWater = Ui.Gradient(0,0,1,0,(0,"#5B6878"),(.5,"#A3AFBD"),(1,"#5B6878"));
        surfaceBrush = Ui.Gradient(0,0,0,1,(0,"#D6F3FF"),(1,"#4CB8F2"));
        graySurface = Ui.Gradient(0,0,0,1,(0,"#E2E8F0"),(1,"#94A3B8"));
        Root = new Canvas { Width = W, Height = H };
    }

    /// <summary>
    /// Rounds to one decimal, e.g. 23.456 becomes 234.56, then 235, then 23.5; Math.Round's default
    /// midpoint rule rounds to even.
    /// </summary>
    private static double R1(double v) => Math.Round(v * 10) / 10;

    /// <summary>
    /// The static overload appends to any panel and the instance overload appends to Root; both set
    /// Canvas.Left/Top, which only take effect under a Canvas, and return the element so callers
    /// can store it in a field.
    /// </summary>
    private static T Put<T>(Panel p, T e, double x, double y) where T : UIElement
    { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); p.Children.Add(e); return e; }
    private T Put<T>(T e, double x, double y) where T : UIElement
    { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); Root.Children.Add(e); return e; }

    /// <summary>
    /// Stretch.Fill forces the image into the exact box regardless of its own aspect ratio, so
    /// callers must pass proportional sizes, as BoxOf computes them.
    /// </summary>
    private Image Im(string file, double x, double y, double w, double h) => Put(new Image
    {
        Source = Ui.Img(file), Width = w, Height = h,
        Stretch = Stretch.Fill, IsHitTestVisible = false
    }, x, y);

    // ── Sayaç görsel ölçüleri ──
    private sealed record PartSpec(double W, double H, double Py, double Pd);
    /// <summary>
    /// Each spec holds the image's native width and height, the fraction of its height where the
    /// pipe axis lies (Py) and the pipe diameter in image pixels (Pd).
    /// </summary>
    private static readonly PartSpec Debi = new(638, 436, 0.661, 146);
    private static readonly PartSpec Sebeke = new(200, 136, 0.831, 30);
    private sealed record Box(double X1, double X2, double Y, double W, double H);

    /// <summary>Görseli boru çapına göre ölçekler; boru ekseni cy'de kalır → X1, X2, Y, W, H.</summary>
    private static Box BoxOf(PartSpec a, double x, double cy, double d)
    {
        // The scale b maps the image's pipe diameter onto d, width and height are scaled and
        // rounded, and the top is chosen so the image's pipe axis lands on cy. For the flowmeter
        // with d = 22: b ≈ 0.1507, w = 96.1, h = 65.7, and top = R1(322 − 0.661 × 65.7) = 278.6.
        double b = d / a.Pd, w = R1(a.W * b), h = R1(a.H * b);
        return new(x, x + w, R1(cy - a.Py * h), w, h);
    }

    /// <summary>Yazı — yBase taban çizgisi; 'm' ile width genişliğinde ortalanır.</summary>
    private TextBlock T(Panel p, double x, double yBase, string text, double size,
                        FontWeight weight, string color, char anchor = 's', int spacing = 0, double width = 300)
    {
        // Labels never wrap and never take pointer input.
        var tb = new TextBlock { Text = text, FontSize = size, FontWeight = weight,
            Foreground = Ui.B(color), CharacterSpacing = spacing,
            TextWrapping = TextWrapping.NoWrap, IsHitTestVisible = false };
        double x0 = x;
        // Only 'm' is handled specially, and any other anchor behaves like 's' with the left edge
        // at x. For 'm', the block gets a fixed width and centred text, so x = 375 with width 220
        // puts its left edge at 265.
        if (anchor == 'm') { tb.Width = width; tb.TextAlignment = TextAlignment.Center; x0 = x - width / 2; }
        return Put(p, tb, x0, yBase - size * BaseK);
    }
    private TextBlock T(double x, double yBase, string text, double size, FontWeight weight,
                        string color, char anchor = 's', int spacing = 0, double width = 300) =>
        T(Root, x, yBase, text, size, weight, color, anchor, spacing, width);

    /// <summary>
    /// Closed figures are also filled, while open ones only ever show a stroke; points are absolute
    /// canvas coordinates, which is why callers place paths at 0,0.
    /// </summary>
    private static PathGeometry Geo(Point start, bool closed, params PathSegment[] segs)
    {
        var sc = new PathSegmentCollection();
        foreach (var s in segs) sc.Add(s);
        return new PathGeometry
        {
            Figures = new PathFigureCollection { new PathFigure { StartPoint = start,
                IsClosed = closed, IsFilled = closed, Segments = sc } }
        };
    }
    private static LineSegment Ln(double x, double y) => new() { Point = new Point(x, y) };
    /// <summary>
    /// IsLargeArc is always false; when the endpoints are exactly 2·rx apart on one line, both
    /// candidate arcs are half ellipses and SweepDirection alone picks the half. Going left to
    /// right on screen, Clockwise passes through the upper half and Counterclockwise through the
    /// lower half.
    /// </summary>
    private static ArcSegment Arc(double x, double y, double rx, double ry, SweepDirection dir) => new()
        { Point = new Point(x, y), Size = new Size(rx, ry), SweepDirection = dir, IsLargeArc = false };
    private static BezierSegment Bz(double x1, double y1, double x2, double y2, double x, double y) => new()
        { Point1 = new Point(x1, y1), Point2 = new Point(x2, y2), Point3 = new Point(x, y) };

    /// <summary>Yatay elips yayı: (x1, y)'den (x2, y)'ye, SweepDirection.Counterclockwise.</summary>
    private PathGeometry LowerArc(double x1, double x2, double y, double rx, double ry) =>
        Geo(new Point(x1, y), false, Arc(x2, y, rx, ry, SweepDirection.Counterclockwise));

    /// <summary>
    /// Adds a stroke-only, non-interactive path to Root at the origin, since the geometry already
    /// carries absolute coordinates.
    /// </summary>
    private Path Stroke(Geometry g, string color, double thick, double opacity = 1)
    {
        var p = new Path { Data = g, Stroke = Ui.B(color), StrokeThickness = thick,
            Opacity = opacity, IsHitTestVisible = false };
        return Put(p, 0, 0);
    }

    // ── Akış çizgileri: kesikli, kapalıyken görünmez ──
    private static Path FlowPath(Geometry g, Brush stroke, double thick) => new()
        { Data = g, Stroke = stroke, StrokeThickness = thick,
          StrokeDashArray = new DoubleCollection { 10 / thick, 14 / thick }, StrokeDashCap = PenLineCap.Round,
          StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
          Opacity = 0, IsHitTestVisible = false };

    /// <summary>Kesik ofsetini 24 px kaydıran, sonsuz tekrarlı akış animasyonu.</summary>
    private static Storyboard DashAnim(params (Path Path, double ScaleW)[] paths)
    {
        var anim = new Storyboard();
        foreach (var (path, scaleW) in paths)
        {
            // Dash lengths and offsets count in units of the stroke thickness. FlowPath divides 10
            // and 14 px by the thickness, so every flow has a 24 px dash period. This offset of
            // −24/scaleW, e.g. −2.4 for the 10 px halo, moves exactly one period, so each repeat
            // continues without a jump. EnableDependentAnimation is needed because XAML otherwise
            // does not run StrokeDashOffset animations.
            var dash = new DoubleAnimation { From = 0, To = -24 / scaleW,
                Duration = new Duration(TimeSpan.FromSeconds(0.9)), RepeatBehavior = RepeatBehavior.Forever,
                EnableDependentAnimation = true };
            Storyboard.SetTarget(dash, path);
            Storyboard.SetTargetProperty(dash, "StrokeDashOffset");
            anim.Children.Add(dash);
        }
        return anim;
    }

    /// <summary>Hale + çekirdek çifti; ikisi de Root'a eklenir.</summary>
    private (Path halo, Path core, Storyboard sb) Flow(double x1, double y1, double x2, double y2)
    {
        // Each of the two paths gets its own geometry instance from this local function.
        Geometry G() => Geo(new Point(x1, y1), false, Ln(x2, y2));
        var halo = FlowPath(G(), Ui.B("#0EA5E9", 0.25), 10);
        var core = FlowPath(G(), Ui.B("#0284C7"), 4);
        Root.Children.Add(halo);
        Root.Children.Add(core);
        // The halo is added first so the thinner core draws over it; the scaleW values equal the
        // thicknesses given to FlowPath, which keeps both dash patterns moving in step.
        return (halo, core, DashAnim((halo, 10), (core, 4)));
    }

    /// <summary>
    /// Returns early when the state is unchanged, so frequent updates neither restart the
    /// storyboard nor reset its dash offset. Turning on shows every given element and begins the
    /// storyboard; turning off hides them and stops it.
    /// </summary>
    private static void SetFlow(ref bool state, bool on, Storyboard sb, params UIElement[] els)
    {
        if (on == state) return; state = on;
        foreach (var e in els) e.Opacity = on ? 1 : 0;
        if (on) sb.Begin(); else sb.Stop();
    }

    /// <summary>
    /// Centres an 8.8 by 39.6 flange image on (x, y), so passing a pipe axis height makes the
    /// flange symmetric about the pipe.
    /// </summary>
    private void Flange(double x, double y) => Im("flans.png", x - 4.4, y - 19.8, 8.8, 39.6);

    // Rozet: sabit üst etiket, büyük değer + birim, altta kaynak satırı.
    private (Border card, TextBlock v, TextBlock unit, TextBlock source)
        Badge(double cx, double y, double w, string caption)
    {
        // The value starts as a dash, the placeholder for an invalid reading.
        var val = new TextBlock { Text = "—", FontSize = 25,
            FontWeight = FontWeights.Bold, Foreground = Ui.B("#0C1929"), VerticalAlignment = VerticalAlignment.Bottom };
        // Value and unit are bottom-aligned in one row; the 3 px bottom margin lifts the smaller
        // unit text slightly.
        var unit = new TextBlock { Text = "", FontSize = 13.5,
            FontWeight = FontWeights.SemiBold, Foreground = Ui.B(Tag),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(5, 0, 0, 3) };
        var num = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { val, unit } };
        var cap = new TextBlock { Text = caption, FontSize = 10.5, FontWeight = FontWeights.Bold, 
            Foreground = Ui.B(Tag), CharacterSpacing = 60, HorizontalAlignment = HorizontalAlignment.Center };
        // The source line starts collapsed so it takes no height; of the three badges, Build only
        // makes the inlet one visible.
        var source = new TextBlock { Text = "", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.B(Tag), HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed };
        // The caption must stay the first child, because Caption() finds it by that position.
        var content = new StackPanel { Children = { cap, num, source } };
        var card = new Border { Width = w,
            Child = content, Padding = new Thickness(8, 5, 8, 6), CornerRadius = new CornerRadius(12),
            Background = Ui.B("#F2FFFFFF"), BorderBrush = Ui.B("#D6E4EF"), BorderThickness = new Thickness(1.5),
            IsHitTestVisible = false };
        // The card is centred horizontally on cx, and y is its top edge.
        Put(card, cx - w / 2, y);
        return (card, val, unit, source);
    }

    private static void Caption((Border card, TextBlock v, TextBlock unit, TextBlock source) badge, string text)
    {
        // Changes the caption only when the card's child is a stack panel whose first child is a
        // TextBlock with different text; any other layout is silently left as it is.
        if (badge.card.Child is StackPanel content && content.Children.Count > 0 &&
            content.Children[0] is TextBlock cap && cap.Text != text) cap.Text = text;
    }

    // Durum çipi
    private (Border card, TextBlock t) Chip(double cx, double y, double w)
    {
        // A height of 26 with corner radius 13 gives a pill shape; callers set background, text
        // and visibility themselves.
        var text = new TextBlock { FontSize = 12, FontWeight = FontWeights.Black,
            CharacterSpacing = 60, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Ui.B("#FFFFFF") };
        var card = new Border { Width = w, Height = 26,
            CornerRadius = new CornerRadius(13), Child = text,
            Padding = new Thickness(8, 4, 8, 0), IsHitTestVisible = false };
        Put(card, cx - w / 2, y);
        return (card, text);
    }

    public void Build(string depotName)
    {
        // Storyboards are stopped and the flags cleared before the old elements are dropped; if
        // the flags stayed true, a later SetFlow(true) would return early and the new flow lines
        // would never appear or animate.
        animSb?.Stop(); inSb?.Stop(); outSb?.Stop(); dozSb?.Stop(); inOn = outOn = dozOn = streamOn = false; last = null;
        // Every earlier element, including the old clipped canvas, is removed, so all element
        // fields are reassigned below.
        Root.Children.Clear();

        // ① Kuyulardan giriş borusu
        Im("boru.png", 18, 115, 216, D);
        // The inlet pipe image spans x 18 to 234 with top 115, so its 22 px height is centred on
        // InY = 126, with flanges near each end.
        Flange(64, InY); Flange(218, InY);
        (inHalo, inCore, inSb) = Flow(18, InY, L, InY);
        T(18, 100, "KUYULARDAN GİRİŞ", 12, FontWeights.ExtraBold, Tag, spacing: 100);

        // ② Çıkış borusu: depo → debimetre → şebeke
        var debi = BoxOf(Debi, 712, OutY, D);
        // The network meter starts 44 px after the flowmeter's right edge: 712 + 96.1 + 44 =
        // 852.1.
        var seb = BoxOf(Sebeke, debi.X2 + 44, OutY, D);
        // The outlet pipe runs from x 516 to 12 px past the network meter's left edge (width
        // 348.1) and is centred on OutY like the inlet.
        Im("boru.png", 516, 311, seb.X1 + 12 - 516, D);
        Flange(532, OutY); Flange(debi.X1 - 14, OutY); Flange(debi.X2 + 14, OutY);
        (outHalo, outCore, outSb) = Flow(R, OutY, seb.X1 + 30, OutY);

        // ③ Zemin gölgesi + kaide
        var shade = new RadialGradientBrush();
        shade.GradientStops.Add(new GradientStop { Offset = 0, Color = Ui.C("#660C1929") });
        shade.GradientStops.Add(new GradientStop { Offset = 1, Color = Ui.C("#000C1929") });
        Put(new Ellipse { Width = 370, Height = 34, Fill = shade, IsHitTestVisible = false }, 190, 376);

        // Both plinth arcs have rx 161, half of the 214 to 536 span, so the plinth is a curved
        // band between the lower halves of two ellipses 20 px apart.
        var plinth = new Path { Data = Geo(new Point(214, 358), true,
            Ln(214, 378), Arc(536, 378, 161, 28, SweepDirection.Counterclockwise), Ln(536, 358),
            Arc(214, 358, 161, 28, SweepDirection.Clockwise)),
            Fill = Ui.Gradient(0,0,1,0,(0,"#8F969D"),(.38,"#E1E4E7"),(.62,"#C9CED3"),(1,"#878E95")), IsHitTestVisible = false };
        Put(plinth, 0, 0);

        var outerCap = new Ellipse { Width = 322, Height = 56,
            Fill = Ui.Gradient(0,0,1,1,(0,"#E4E7EA"),(1,"#C3C8CD")), Stroke = Ui.B("#A8AFB6"), StrokeThickness = 1, IsHitTestVisible = false };
        Put(outerCap, 214, 330);

        // ④ Silindir gövde + bilezikler
        var barrel = new Path { Data = Geo(new Point(L, TopY), true,
            Ln(L,BotY), Arc(R, BotY, Rx, Ry, SweepDirection.Counterclockwise), Ln(R,TopY), Arc(L, TopY, Rx, Ry, SweepDirection.Clockwise)),
            Fill = Ui.Gradient(0,0,1,0,(0,"#56636F"),(.1,"#8E9CAA"),(.3,"#E3E9EF"),(.44,"#F7FAFC"),(.6,"#C6D0DA"),(.84,"#7F8D9B"),(1,"#505D69")),
            IsHitTestVisible = false };
        // The barrel outline runs down the left side, along the lower half of the bottom cap, up
        // the right side, and back along the lower half of the top cap, because a clockwise sweep
        // from right to left also passes below; the dome added next covers the area above that
        // front rim.
        Put(barrel, 0, 0);
        // Each of the three bands is a dark lower arc with a faint white arc 1.6 px below it as a
        // highlight.
        foreach (double ry in new double[] { 160, 224, 288 })
        {
            Stroke(LowerArc(L, R, ry, Rx, Ry), "#5F6C79", 1.6, 0.45);
            Stroke(LowerArc(L, R, ry + 1.6, Rx, Ry), "#FFFFFF", 1, 0.35);
        }
        Stroke(LowerArc(L, R, BotY, Rx, Ry), "#3E4A55", 2.2, 0.7);

        // Üst kubbe
        var dome = new Path { Data = Geo(new Point(L,TopY), true,
             Bz(256.1, 46, 493.9, 46, R, TopY), Arc(L, TopY, Rx, Ry, SweepDirection.Clockwise)),
            Fill = Ui.Gradient(0,0,1,.4,(0,"#6E7C8A"),(.32,"#EEF3F7"),(.55,"#D2DAE2"),(1,"#66747F")), IsHitTestVisible = false };
        // The dome is a Bézier from L to R with both control points at y 46, closed back along the
        // top cap's front rim.
        Put(dome, 0, 0);
        Stroke(LowerArc(L, R, TopY, Rx, Ry), "#4A5763", 3.2);
        Stroke(LowerArc(232, 518, 99, 143, Ry), "#FFFFFF", 1.2, 0.55);

        // ⑤ Tepe: havalandırma, kapak, korkuluk
        Put(new Rectangle { Width = 12, Height = 16,
            Fill = Ui.Gradient(0,0,1,0,(0,"#6B7886"),(.5,"#DDE4EA"),(1,"#6B7886")), IsHitTestVisible = false }, 311, 56);
        Put(new Ellipse { Width = 26, Height = 10,
            Fill = Ui.Gradient(0,0,1,0,(0,"#5E6B78"),(.5,"#D7DEE5"),(1,"#5E6B78")), IsHitTestVisible = false }, 304, 50);
        Put(new Ellipse { Width = 40, Height = 13, Fill = Ui.Gradient(0,0,1,1,(0,"#9AA7B4"),(1,"#5F6C79")),
            Stroke = Ui.B("#4A5763"), StrokeThickness = 1.2, IsHitTestVisible = false }, 409, 66);
        // The railing posts stand on the top cap's front rim: for a fraction f of Rx, y = TopY +
        // Ry·√(1 − f²) lies on that ellipse. For f = 0.62, x ≈ 464.9 and y ≈ 114.8, and the 18 px
        // post reaches up to about 96.8.
        foreach (double f in new[] { -0.93, -0.62, -0.28, 0.28, 0.62, 0.93 })
        {
            double px = Cx + Rx * f, py = TopY + Ry * Math.Sqrt(1 - f * f);
            Put(new Rectangle { Width = 2.6, Height = 18, Fill = Ui.B("#5B6875"), IsHitTestVisible = false }, px - 1.3, py - 18);
        }
        // Two rail arcs at y 78 and 87 join the post tops.
        Stroke(LowerArc(233, 517, 78, 142, Ry), "#5B6875", 2.6);
        Stroke(LowerArc(233, 517, 87, 142, Ry), "#5B6875", 1.6, 0.8);

        // ⑥ Su penceresi: kırpılmış iç tuval
        inner = new Canvas { Width = W, Height = H, IsHitTestVisible = false,
            Clip = new RectangleGeometry { Rect = new Rect(WinX, WinTop, WinW, WinBot - WinTop) } };
        // This canvas is added after the barrel, dome and bands so the window content covers them;
        // it gets no Canvas position, so its clip rectangle is in Root coordinates.
        Root.Children.Add(inner);
        Put(inner, new Rectangle { Width = WinW, Height = WinBot - WinTop,
            Fill = Ui.Gradient(0,0,1,0,(0,"#3C4955"),(.3,"#6F7E8D"),(.5,"#7E8D9C"),(.72,"#5D6B79"),(1,"#36424E")) }, WinX, WinTop);
        // Inside the window the bands sweep clockwise, so they bow upward, unlike the outer bands.
        foreach (double ry in new double[] { 160, 224, 288 })
            Put(inner, new Path { Data = Geo(new Point(236, ry - 2), false, Arc(514, ry - 2, 139, 18, SweepDirection.Clockwise)),
                Stroke = Ui.B("#2B3640"), StrokeThickness = 1.2, Opacity = 0.5 }, 0, 0);

        // At thickness 9 the dash pattern spans 3.4 thickness units, about 30.6 px; the stream
        // starts fully transparent.
        stream = new Path { Stroke = Ui.Gradient(0,0,1,0,(0,"#7DD3FC"),(.5,"#E0F7FF"),(1,"#7DD3FC")), StrokeThickness = 9,
            StrokeDashArray = new DoubleCollection { 2.2, 1.2 }, StrokeDashCap = PenLineCap.Round, Opacity = 0 };
        inner.Children.Add(stream);

        surface = new Ellipse { Width = 274, Height = 40, Stroke = Ui.B("#E6F8FF"), StrokeThickness = 1.5 };
        inner.Children.Add(surface);

        shimmer = new Ellipse { Width = 90, Height = 10, Fill = Ui.Gradient(0,0,1,0,(0,"#00FFFFFF"),(.5,"#B3FFFFFF"),(1,"#00FFFFFF")),
            RenderTransform = new TranslateTransform() };
        waterBody = new Path { Opacity = 0.97 };
        // Window layer order is stream, surface ring, water body, then shimmer, so the shimmer
        // draws above the water.
        inner.Children.Add(waterBody);
        inner.Children.Add(shimmer);

        // Seviye ölçeği
        for (int p = 0; p <= 100; p += 5)
        {
            // Ticks fall on multiples of 10 or 25 (0, 10, 20, 25, 30 … 75, 80, 90, 100); multiples
            // of 25 get a longer, thicker tick and a label.
            if (p % 10 == 0 || p % 25 == 0)
            {
                var y = LevelY(p);
                bool lg = p % 25 == 0;
                // Ticks start at the window's left edge and are centred vertically on y.
                Put(inner, new Rectangle { Width = lg?16:9, Height= lg?2:1.4, Fill = Ui.B("#FFFFFF"), Opacity = 0.85 }, WinX, y - 1);
                // The 0 % label sits above its tick, at baseline 341, because below it would fall
                // under the window bottom at 344 and be clipped; the others sit just below their
                // ticks, e.g. 100 % at baseline 143 with its top near 131.7.
                if (p % 25 == 0) T(inner, 298, p == 0 ? y - 3 : y + 5, "%"+p, 11.5, FontWeights.Bold, "#F2FFFFFF");
            }
        }

        // Doluluk yüzdesi
        pctShadow = T(inner, 376.5, 253.5, "", 52, FontWeights.Black, "#590C1929", 'm', width: 220);
        // The shadow copy is added first and offset 1.5 px right and down, so it shows as a drop
        // shadow behind the white percentage; both start empty.
        pct = T(inner, Cx, 252, "", 52, FontWeights.Black, "#FFFFFF", 'm', width: 220);
        pctCap = T(inner, Cx, 274, "DEPO SEVİYESİ", 11.5, FontWeights.Bold, "#E6FFFFFF", 'm', 80, 220);

        // Parıltı salınımı + dolum akışı
        animSb = new Storyboard();
        // The shimmer swings 70 px to either side, taking 3.2 s each way because of AutoReverse.
        var sway = new DoubleAnimation { From = -70, To = 70, Duration = new Duration(TimeSpan.FromSeconds(3.2)),
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true };
        Storyboard.SetTarget(sway, shimmer);
        Storyboard.SetTargetProperty(sway, "(UIElement.RenderTransform).(TranslateTransform.X)");
        animSb.Children.Add(sway);
        // The stream's dash period is 3.4 thickness units, so an offset of −6.8 moves exactly two
        // periods every 0.5 s and the loop joins without a jump.
        var pour = new DoubleAnimation { From = 0, To = -6.8, Duration = new Duration(TimeSpan.FromSeconds(0.5)),
            RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true };
        Storyboard.SetTarget(pour, stream);
        Storyboard.SetTargetProperty(pour, "StrokeDashOffset");
        animSb.Children.Add(pour);
        // This storyboard starts at once and runs forever even while the stream is transparent;
        // only the inlet, outlet and dosing flows go through SetFlow.
        animSb.Begin();

        // ⑦ Pencere çerçevesi + cıvatalar
        Put(new Rectangle { Width = 204, Height = 222, RadiusX = 9, RadiusY = 9,
            Stroke = Ui.Gradient(0,0,1,1,(0,"#E9EEF2"),(.5,"#8D9AA7"),(1,"#C7D0D8")), StrokeThickness = 7, IsHitTestVisible = false }, 273, 127);
        // The frame (x 273 to 477, y 127 to 349) extends 5 px beyond the window on every side;
        // this thin dark outline then traces the window edge itself.
        var cam = new Rectangle { Width = WinW, Height = WinBot - WinTop, RadiusX = 5, RadiusY = 5,
            Stroke = Ui.B("#2A3540"), StrokeThickness = 1.4, IsHitTestVisible = false };
        Put(cam, WinX, WinTop);
        // Seven bolt columns run from x 278 to 472 in steps of 194/6, each with one bolt on the
        // frame's top edge (127) and one on its bottom edge (349).
        for (int c = 0; c <= 6; c++)
        {
            double bx = WinX + WinW * c / 6;
            foreach (double cy in new double[] { 127, 349 })
                Put(new Ellipse { Width = 5, Height = 5, Fill = Ui.B("#4A5763"), IsHitTestVisible = false }, bx - 2.5, cy - 2.5);
        }

        // Seviye göstergesi + merdiven
        var pm = new Polygon { IsHitTestVisible = false, Points = new PointCollection{ new Point(0, 0), new Point(11, -7), new Point(11, 7) },
            Fill = Ui.B("#0891B2") };
        // The triangle's tip is at its local origin and points left; it is placed just right of
        // the window at the 0 % height.
        pointer = Put(pm, 478, WinBot);
        // The ladder rails span y 110.88 to 366; rungs start 10 px below the top and repeat every
        // 15 px while still above 362, giving 17 rungs, the last at 360.88.
        const double ladTop = 110.88, ladBot = 366;
        foreach (double lx in new double[] { 480, 495 })
            Put(new Rectangle { Width = 2.8, Height = ladBot - ladTop, Fill = Ui.B("#46525E"), IsHitTestVisible = false }, lx, ladTop);
        for (double ly = ladTop + 10; ly < ladBot - 4; ly += 15)
            Put(new Rectangle { Width = 17.8, Height = 2.4, Fill = Ui.B("#5D6A77"), IsHitTestVisible = false }, 480, ly);

        // ⑧ Servis kapısı
        var k = new Rectangle { Width = 30, Height = 62, RadiusX = 4, RadiusY = 4,
            Fill = Ui.Gradient(0,0,1,0,(0,"#7F8C99"),(.5,"#B9C4CE"),(1,"#7A8794")),
            Stroke = Ui.B("#3E4A55"), StrokeThickness = 1.4, IsHitTestVisible = false };
        // The door rectangle is kept in a field, and the small handle is drawn on top of it.
        door = Put(k, 242, 276);
        Put(new Rectangle { Width = 4, Height = 12, RadiusX = 2, RadiusY = 2, Fill = Ui.B("#2F3A44"), IsHitTestVisible = false }, 264, 302);

        // Alarm çipleri
        var (kapiCard, kapiText) = Chip(257, 246, 96); kapiChip = kapiCard; kapiText.Text = "KAPI AÇIK";
        // Both alarm chips are red and start collapsed.
        kapiChip.Background = Ui.B("#DC2626"); kapiChip.Visibility = Visibility.Collapsed;
        var (tasmaCard, tasmaText) = Chip(Cx, 140, 120); tasmaChip = tasmaCard; tasmaText.Text = "TAŞMA";
        tasmaChip.Background = Ui.B("#DC2626"); tasmaChip.Visibility = Visibility.Collapsed;

        // Depo adı
        name = T(Root, Cx, 34, Fmt.Upper(depotName), 16, FontWeights.Black, "#0C1929", 'm', 100, 360);

        // ⑨ Klor tankı + dozaj pompası
        var klorRes = new Rectangle { Width = 64, Height = 94, RadiusX = 11, RadiusY = 11,
            Fill = Ui.B("#E5EBF1"), IsHitTestVisible = false };
        Put(klorRes, 612, 196);
        // The liquid starts with zero height at y 286, inset 4 px from the tank's sides and bottom
        // (tank x 612 to 676, y 196 to 290); the glass overlay added afterwards draws over it.
        klorLiquid = Put(new Rectangle { Width = 56, Height = 0, RadiusX = 7, RadiusY = 7,
            Fill = Ui.Gradient(0,0,1,0,(0,"#65A30D"),(.45,"#D9F99D"),(1,"#4D7C0F")), Opacity = 0.92, IsHitTestVisible = false }, 616, 286);
        var klorGlass = new Rectangle { Width = 64, Height = 94, RadiusX = 11, RadiusY = 11,
            Fill = Ui.Gradient(0,0,1,0,(0,"#59FFFFFF"),(.25,"#14FFFFFF"),(.7,"#00FFFFFF"),(1,"#33FFFFFF")),
            Stroke = Ui.B("#94A3B8"), StrokeThickness = 1.5, IsHitTestVisible = false };
        Put(klorGlass, 612, 196);
        foreach (double gy in new[] { 227.02, 258.04 })
            Put(new Rectangle { Width = 60, Height = 1.2, Fill = Ui.B("#94A3B8"), Opacity = 0.6, IsHitTestVisible = false }, 614, gy);
        Put(new Rectangle { Width = 24, Height = 10, RadiusX = 3, RadiusY = 3, Fill = Ui.B("#1E3A8A"), IsHitTestVisible = false }, 632, 188);
        T(644, 247.7, "KLOR", 11, FontWeights.Black, "#334155", 'm', 80, 64);
        Im("klor-pompa.png", 548, 228, 56, 62);
        Put(new Rectangle { Width = 6, Height = 23, Fill = Ui.Gradient(0,0,1,0,(0,"#6B7886"),(.5,"#D5DCE3"),(1,"#6B7886")), IsHitTestVisible = false }, 573, 289);
        // The dosing line runs straight down from the pump at x 576, from y 290 to the outlet axis
        // at 318, and has its own dash storyboard.
        dozLine = FlowPath(Geo(new Point(576, 290), false, Ln(576, 318)), Ui.B("#84CC16"), 4);
        Root.Children.Add(dozLine);
        dozSb = DashAnim((dozLine, 4));
        // A gray pipe leads from the chlorine tank's left side across and up to the pump image.
        Stroke(Geo(new Point(612, 276), false, Ln(598, 276), Ln(598, 242)), "#94A3B8", 3);
        (klorChip, klorChipText) = Chip(612, 162, 128);

        // ⑩ Sayaçlar + rozetler
        Im("debimetre.png", debi.X1, debi.Y, debi.W, debi.H);
        // The meters are drawn after the outlet pipe and its flow line, so they cover both.
        Im("sebeke.png", seb.X1, seb.Y, seb.W, seb.H);
        // Each meter label is centred over its image, with its baseline 6 px above the image top.
        T(debi.X1 + debi.W / 2, debi.Y - 6, "DEBİMETRE", 12, FontWeights.ExtraBold, Tag, 'm', 100, 160);
        T(seb.X1 + seb.W / 2, seb.Y - 6, "ŞEBEKE", 12, FontWeights.ExtraBold, Tag, 'm', 100, 160);
        // The inlet badge sits above the inlet pipe; the two outlet badges are centred under their
        // meters with their tops at 366.
        bIn = Badge(118, 152, 190, "GİRİŞ DEBİSİ");
        bIn.source.Visibility = Visibility.Visible;
        bOut = Badge(debi.X1 + debi.W / 2, 366, 160, "ÇIKIŞ · SON PERİYOT");
        bTot = Badge(seb.X1 + seb.W / 2, 366, 160, "TOPLAM ÇIKAN SU");
    }

    /// <summary>Fills the scene Build laid out with <paramref name="s"/>, setting only what changed
    /// since the last call; before Build there is nothing to fill.</summary>
    public void Update(DepotMimicState s)
    {
        if (waterBody == null || s == last) return;
        var o = last; last = s;
        bool gray = !s.Online, all = o == null;
        // Water flows in while the wells deliver, out while the valve is not known to be shut and
        // the meter counts, and chlorine while the dosing pump runs; an offline depot shows none.
        bool inNow = s.Online && s.InflowM3h > 0;
        bool outNow = s.Online && s.VanaOpen != false && (s.OutFlowM3h > 0 || s.OutPeriodL > 0);
        bool look = all || o!.Online != s.Online || inOn != inNow || outOn != outNow;
        if (all || o!.LevelPct != s.LevelPct || o.Online != s.Online)
        {
            // The body runs from the surface's front rim down past the window, which clips it; an
            // unknown level shows an empty window and a dash, offline turns the water grey.
            bool known = s.LevelPct is not null;
            double y = LevelY(s.LevelPct ?? 0), rx = 137, ry = 20;
            waterBody.Data = Geo(new Point(Cx - rx, y), true,
                Arc(Cx + rx, y, rx, ry, SweepDirection.Counterclockwise), Ln(Cx + rx, H), Ln(Cx - rx, H));
            waterBody.Fill = gray ? grayWater : waterBrush;
            surface.Fill = gray ? graySurface : surfaceBrush;
            Canvas.SetLeft(surface, Cx - rx); Canvas.SetTop(surface, y - ry);
            Canvas.SetLeft(shimmer, Cx - 45); Canvas.SetTop(shimmer, y - 5);
            waterBody.Visibility = surface.Visibility = known ? Visibility.Visible : Visibility.Collapsed;
            shimmer.Visibility = known && !gray ? Visibility.Visible : Visibility.Collapsed;
            // The inflow stream falls from the window top on the inlet side onto the surface.
            stream.Data = Geo(new Point(WinX + 18, WinTop), false, Ln(WinX + 18, y));
            pct.Text = pctShadow.Text = known ? "%" + Fmt.N(s.LevelPct, 0) : "—";
            Canvas.SetTop(pointer, y);
            pointer.Fill = Ui.B(gray || !known ? "#94A3B8" : "#0891B2");
        }
        if (look || o!.InflowM3h != s.InflowM3h || o.InflowFrom != s.InflowFrom)
        {
            SetBadge(bIn, (Fmt.N(s.InflowM3h, 1), "m³/h"), gray, inNow);
            bIn.source.Text = s.InflowFrom;
        }
        if (look || o!.OutFlowM3h != s.OutFlowM3h || o.OutPeriodL != s.OutPeriodL)
        {
            // The meter badge shows the outflow rate when there is one, else the last period's
            // volume.
            Caption(bOut, s.OutFlowM3h is null ? "ÇIKIŞ · SON PERİYOT" : "ÇIKIŞ DEBİSİ");
            SetBadge(bOut, s.OutFlowM3h is double f ? (Fmt.N(f, 1), "m³/h") : WellMimic.Volume(s.OutPeriodL), gray, outNow);
        }
        if (look || o!.OutTotalM3 != s.OutTotalM3 || o.OutTotalL != s.OutTotalL)
            SetBadge(bTot, WellMimic.Volume(s.OutTotalM3 * 1000 ?? s.OutTotalL), gray, outNow);
        SetFlow(ref inOn, inNow, inSb, inHalo, inCore);
        SetFlow(ref outOn, outNow, outSb, outHalo, outCore);
        SetFlow(ref dozOn, s.Online && s.DozajRunning, dozSb, dozLine);
        if (streamOn != inNow) { streamOn = inNow; stream.Opacity = inNow ? 0.9 : 0; }
        if (all || o!.KlorBitti != s.KlorBitti || o.Online != s.Online)
        {
            // Liquid stands in the tank while there is chlorine; none when it ran out or is
            // unknown.
            klorChipText.Text = s.KlorBitti switch { true => "KLOR BİTTİ", false => "KLOR VAR", _ => "KLOR —" };
            klorChip.Background = Ui.B(gray || s.KlorBitti is null ? "#94A3B8" : s.KlorBitti == true ? "#DC2626" : "#059669");
            klorLiquid.Height = s.KlorBitti == false ? 62 : 0;
            Canvas.SetTop(klorLiquid, 286 - klorLiquid.Height);
            klorLiquid.Opacity = gray ? 0.4 : 0.92;
        }
        if (all || o!.KapiAcik != s.KapiAcik || o.TasmaAlarm != s.TasmaAlarm || o.Online != s.Online)
        {
            // An offline depot's alarms are stale, so their chips hide; an open door is outlined
            // red.
            bool kapi = s.Online && s.KapiAcik == true;
            kapiChip.Visibility = kapi ? Visibility.Visible : Visibility.Collapsed;
            door.Stroke = Ui.B(kapi ? "#DC2626" : "#3E4A55"); door.StrokeThickness = kapi ? 2.4 : 1.4;
            tasmaChip.Visibility = s.Online && s.TasmaAlarm ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Sets a badge's value and unit (a dash hides the unit); grey wins over the active
    /// look of a running flow.</summary>
    private static void SetBadge((Border card, TextBlock v, TextBlock unit, TextBlock source) b, (string val, string unit) t, bool gray, bool active)
    {
        b.v.Text = t.val; b.unit.Text = t.val == "—" ? "" : t.unit;
        WellMimic.BadgeLook(b.card, b.v, gray, active);
    }

    /// <summary>
    /// Clamps to 0–100, then returns 344 − pct/100 × 206; 50 % gives 241, 120 % gives 138, and −5 %
    /// gives 344.
    /// </summary>
    private static double LevelY(double pct) => WinBot - Math.Clamp(pct, 0, 100) / 100 * 206;
}
