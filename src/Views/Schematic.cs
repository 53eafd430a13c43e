// Views/Schematic.cs — Kuyular planı.
using System;
using System.Collections.Generic;
using System.Linq;
using Obdavel.Scada.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Obdavel.Scada.Views
{
    /// <summary>
    /// Draws the plant on a Canvas from a SistemData snapshot and keeps handles to each unit's
    /// elements so they can be restyled later without a rebuild. Build stops every running
    /// animation, clears Root and asks SchemaLayout for sizes and row positions. It then draws the
    /// section headings, the shared plant (collector, main depot, outlet line and chlorine dosing)
    /// and one card-plus-pipe group for each well. Every drawing helper adds to whatever panel cur
    /// points at, so each unit's shapes land in its own tappable group, and cur is set back to Root
    /// afterwards. W is set by Build, so E, ManifoldX and DepotX are only valid after it.
    /// Update (through ApplyWell and Flow.Set) and Pause/Resume later work on the stored elements.
    /// </summary>
    public sealed class Schematic
    {
    // ————————— Ölçülerin tek kaynağı —————————
    const double DozW = 560, DozH = 617, DozFx = 0.346;
    /// <summary>
    /// Fractions of a tank image's side: NozY is the height of its nozzles, NozL and NozR their x
    /// positions. Placing a tank at pipeY − NozY × size puts its nozzle on the pipe.
    /// </summary>
    const double NozY = 0.574, NozL = 0.11, NozR = 0.891;
    /// <summary>
    /// Fractions of a tank's side that bound the visible water column, Gx1..Gx2 across and Gy1..Gy2
    /// down.
    /// </summary>
    const double Gx1 = 0.250, Gx2 = 0.750, Gy1 = 0.245, Gy2 = 0.775;
    /// <summary>
    /// Well card geometry.
    /// </summary>
    const double CardX = 14, CardW = 200, CardH = 146;
    /// <summary>
    /// Left edge and side of the top-row tanks, the y of the main line that every top pipe meets,
    /// and the side of the main depot.
    /// </summary>
    const double WellTankX = 230, WellTankS = 120, MainY = 240, DepotS = 300;
    /// <summary>
    /// Caption colours: Tag is used for part labels and Lbl for plant labels.
    /// </summary>
    const string Tag = "#5B6B7D", Lbl = "#334155";

    /// <summary>
    /// Diameters of the well pipes and of the collector/main line. Fittings and icons are scaled
    /// from these, so their stubs match the pipe thickness.
    /// </summary>
    const double DPipe = 18, DMain = 20;
    const double BaseK = 0.980;   // 14 pt fontun XAML tabanı/em oranı

    // Genişlik — bölüm, başlık ve buna dayanan her şey buna göre.
    double W;
    /// <summary>
    /// Every group and shape ends up under this canvas. Build resizes it to the layout and clears
    /// it on each rebuild.
    /// </summary>
    public Microsoft.UI.Xaml.Controls.Canvas Root { get; }   // Group'un ebeveyni — dışarıya da açık

    public Schematic() => Root = new Canvas();

    /// <summary>
    /// Keyed by slot so that status updates can find a well's elements. Refilled on every Build.
    /// </summary>
    readonly Dictionary<int, WellVis> wells = new();
    DepotVis dep;
    /// <summary>
    /// The collector halves, the collector-to-depot run, the outlet line and the chlorine line.
    /// manTop and manBot stay null when there are fewer than two top wells, and all of them are
    /// null until Plant runs.
    /// </summary>
    Flow manTop, manBot, manOut, outFlow, chemFlow;
    TextBlock sumIn, dFm, dKlor;
    Image spray, cpump;
    Water chemWater;
    Panel cur;   // Group yeni gruba geçer, bittiğinde geri döner — dışarı sızmaz.

    /// <summary>
    /// Shared by every water tank. The start and end points lie outside 0..1, so each column shows
    /// only a diagonal slice of the gradient.
    /// </summary>
    readonly LinearGradientBrush waterBrush = new()
    {
        StartPoint = new Point(2.18, 0.72),
        EndPoint = new Point(-1.18, -0.72),
        GradientStops =
        {
            new() { Offset = 0,    Color = Ui.C("#D8F3FF") },
            new() { Offset = 0.50, Color = Ui.C("#56C5EA") },
            new() { Offset = 1,    Color = Ui.C("#0A8BCA") },
        },
    };
    /// <summary>
    /// Same geometry as waterBrush, used for the chlorine tank fill.
    /// </summary>
    readonly LinearGradientBrush chemBrush = new()
    {
        StartPoint = new Point(2.18, 0.72),
        EndPoint = new Point(-1.18, -0.72),
        GradientStops =
        {
            new() { Offset = 0,   Color = Ui.C("#D9F99D") },  // lime-200
            new() { Offset = .52, Color = Ui.C("#A3E635") },  // lime-400
            new() { Offset = 1,   Color = Ui.C("#65A30D") },  // lime-600
        },
    };
    /// <summary>
    /// Red variant of chemBrush with the same geometry.
    /// </summary>
    readonly LinearGradientBrush chemLowBrush = new()
    {
        StartPoint = new Point(2.18, 0.72),
        EndPoint = new Point(-1.18, -0.72),
        GradientStops =
        {
            new() { Offset = 0,   Color = Ui.C("#FECACA") },  // red-200
            new() { Offset = .5,  Color = Ui.C("#F87171") },  // red-400
            new() { Offset = 1,   Color = Ui.C("#EF4444") },  // red-500
        },
    };

    // Depo ağzı ana hatta hizalı.
    static double DepotTop => MainY - NozY * DepotS;   // 67.8
    /// <summary>
    /// Width beyond 1600. A positive E spreads the collector, depot and outlet parts apart: W =
    /// 1800 gives E = 200, ManifoldX = 716 and DepotX = 774.
    /// </summary>
    double E => W - SchemaLayout.MinW;
    double ManifoldX => 660 + 0.28 * E;
    double DepotX => ManifoldX + 58;
    /// <summary>
    /// Set by Build from SchemaLayout.Plan. The drawing methods read row positions and counts from
    /// it.
    /// </summary>
    public SchemaLayout Layout { get; private set; }

    /// <summary>
    /// Raised with the well's slot when a well group is tapped, and with −1 for the main depot
    /// group.
    /// </summary>
    public event Action<int> UnitTapped;

    /// <summary>
    /// Rounds to one decimal so that edges land on tenths. Math.Round's default rounds halves to
    /// even, so 0.25 → 2.5 → 2 → 0.2.
    /// </summary>
    static double R1(double v) => Math.Round(v * 10) / 10;

    /// <summary>
    /// Every drawing helper goes through here, so the target panel is whatever cur holds at call
    /// time.
    /// </summary>
    void Put(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        cur.Children.Add(e);
    }

    /// <summary>
    /// Sizes are floored at 0.1 so that a zero or negative computed size still yields a valid
    /// image. hit defaults to false, so decorations pass taps through unless asked otherwise.
    /// </summary>
    Image Im(string file, double x, double y, double w, double h, Transform tr = null, bool hit = false)
    {
        var img = new Image
        {
            Source = Ui.Img(file),
            Width = Math.Max(0.1, w), Height = Math.Max(0.1, h),
            Stretch = Stretch.Fill, RenderTransform = tr, IsHitTestVisible = hit,
        };
        Put(img, x, y);
        return img;
    }

    // ——————————— Parça ölçüleri ———————————
    // Simgelerin en/boy oranı ve çap tutacağı: çubuk daima boruyla aynı kalınlıkta.
    sealed record PartSpec(double W, double H, double Py, double Pd);
    /// <summary>
    /// W and H are the icon's pixel size, Py is the fraction of its height where the pipe centre
    /// runs, and Pd is the pipe diameter inside the icon. BoxOf scales all of them by d/Pd.
    /// </summary>
    static readonly PartSpec Pompa = new(184, 170, 0.571, 30),
                             Debi  = new(638, 436, 0.661, 146),
                             Vana  = new(146, 155, 0.619, 30),
                             Sebeke = new(200, 136, 0.831, 30);

    sealed record Box(double X1, double X2, double Y, double W, double H);
    /// <summary>
    /// Scales the icon so its pipe stub equals d, and lifts it so the stub centre sits on cy.
    /// Example: Pompa with d = 18 and cy = 240 gives f = 0.6, a 110.4 × 102 box and a top of 240 −
    /// 58.242 → 181.8. X2 = x + 110.4 is then used to chain the next part.
    /// </summary>
    static Box BoxOf(PartSpec n, double x, double cy, double d)
    {
        double f = d / n.Pd, pw = R1(n.W * f), ph = R1(n.H * f);
        return new(x, x + pw, R1(cy - n.Py * ph), pw, ph);
    }
    /// <summary>
    /// Parts placed through here are hit-testable by default, so taps on a pump or meter reach the
    /// enclosing group.
    /// </summary>
    Image Place(string file, Box b, bool hit = true) => Im(file, b.X1, b.Y, b.W, b.H, null, hit);

    // ——————————— Boru / parçalar ———————————
    void HPipe(double x1, double x2, double y, double d)
    {
        // Works in either direction by starting from the smaller x. Runs of 0.5 px or less are
        // skipped.
        double pw = Math.Abs(x2 - x1);
        if (pw > 0.5) Im("boru.png", Math.Min(x1, x2), y - d / 2, pw, d);
    }
    /// <summary>
    /// Draws the horizontal pipe image turned a quarter turn about its own centre. RenderTransform
    /// leaves layout bounds alone, so the unrotated box is laid out centred on (x, cy). For x =
    /// 700, y1 = 100, y2 = 300 and d = 20, the box is 200 × 20 at (600, 190), and after rotation it
    /// covers 690–710 by 100–300.
    /// </summary>
    void VPipe(double x, double y1, double y2, double d)
    {
        double y = Math.Min(y1, y2);
        double ph = Math.Abs(y2 - y1);
        if (ph <= 0.5) return;
        double cy = y + ph / 2;
        // yatay boru görseli merkezinde döndürülür (RenderTransform bounds'u etkilemez)
        Im("boru.png", x - ph / 2, cy - d / 2, ph, d,
           new RotateTransform { Angle = -90, CenterX = ph / 2, CenterY = d / 2 });
    }
    // Dirsek/te/haç/flanş — yön Transform'la verilir.
    void Elbow(double cx, double cy, double d, string ports)
    {
        // ports needs at least two characters. An 'R' first mirrors the elbow left to right, a 'U'
        // second mirrors it top to bottom, and "LD" is the image as drawn. The box is 1.5d square
        // at (cx − d, cy − d/2), and the flip centre (d, d/2) maps to (cx, cy), so mirroring keeps
        // the bend on the same point.
        int sx = ports[0] == 'R' ? -1 : 1, sy = ports[1] == 'U' ? -1 : 1;
        Im("dirsek.png", cx - d, cy - d / 2, d * 1.5, d * 1.5,
           new ScaleTransform { ScaleX = sx, ScaleY = sy, CenterX = d, CenterY = d / 2 });
    }
    /// <summary>
    /// The 1.5d square is offset by 0.75d on both axes, so its centre is (cx, cy) and the 'R'
    /// mirror pivots there. Any other side value keeps the image unflipped.
    /// </summary>
    void Tee(double cx, double cy, double d, char side) =>
        Im("te.png", cx - d * 0.75, cy - d * 0.75, d * 1.5, d * 1.5,
           new ScaleTransform { ScaleX = side == 'R' ? -1 : 1, CenterX = d * 0.75, CenterY = d * 0.75 });
    /// <summary>
    /// Same centring as Tee, never flipped.
    /// </summary>
    void Cross(double cx, double cy, double d) =>
        Im("hac.png", cx - d * 0.75, cy - d * 0.75, d * 1.5, d * 1.5);
    /// <summary>
    /// A 0.4d × 1.8d flange centred on (x, y), standing across a horizontal pipe.
    /// </summary>
    void RingH(double x, double y, double d) =>
        Im("flans.png", x - d * 0.2, y - d * 0.9, d * 0.4, d * 1.8);
    /// <summary>
    /// Same box turned 90° about its centre, so it lies across a vertical pipe.
    /// </summary>
    void RingV(double x, double y, double d) =>
        Im("flans.png", x - d * 0.2, y - d * 0.9, d * 0.4, d * 1.8,
           new RotateTransform { Angle = 90, CenterX = d * 0.2, CenterY = d * 0.9 });

    // ——————————— Akış — kesikli çizginin kayan animasyonu ———————————
    static PathGeometry Geo(Point[][] subs)
    {
        // Each inner array becomes one open figure, so separate sub-paths animate together without
        // a connecting line. Each sub-path needs at least one point.
        var figs = new PathFigureCollection();
        foreach (var pts in subs)
        {
            var segs = new PathSegmentCollection();
            for (int i = 1; i < pts.Length; i++) segs.Add(new LineSegment { Point = pts[i] });
            figs.Add(new PathFigure { StartPoint = pts[0], Segments = segs, IsClosed = false });
        }
        return new PathGeometry { Figures = figs };
    }
    /// <summary>
    /// Dash lengths are counted in multiples of the stroke thickness. Dividing by thick gives every
    /// flow a 10 px dash and a 14 px gap, a 24 px period, whatever its width. Paths start hidden
    /// and ignore hits, and Flow.Set shows them.
    /// </summary>
    static Path FlowPath(Point[][] subs, Brush stroke, double thick) => new()
    {
        Data = Geo(subs), Stroke = stroke, StrokeThickness = thick,
        StrokeDashArray = new DoubleCollection { 10 / thick, 14 / thick },
        StrokeDashCap = PenLineCap.Round,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Opacity = 0, IsHitTestVisible = false,
    };
    Flow AddFlow(params Point[][] subs)
    {
        // The halo is added before the core, so the thin core draws on top of the wide translucent
        // band.
        var halo = FlowPath(subs, Ui.B("#0EA5E9", 0.25), 9);
        var core = FlowPath(subs, Ui.B("#0284C7"), 3.5);
        cur.Children.Add(halo); cur.Children.Add(core);
        var sb = new Storyboard();
        // EnableDependentAnimation is needed because StrokeDashOffset animations run on the UI
        // thread, and WinUI does not run them otherwise. To = −24/t is one 24 px dash period in
        // thickness units (−2.67 for the halo, −6.86 for the core), so the loop restarts
        // seamlessly and both paths move at the same speed.
        foreach (var (p, t) in new[] { (halo, 9.0), (core, 3.5) })
        {
            // 0,9 sn'lik lineer `stroke-dashoffset` döngüsü
            var da = new DoubleAnimation { From = 0, To = -24 / t, Duration = new Duration(TimeSpan.FromSeconds(0.9)), RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true };
            Storyboard.SetTarget(da, p); Storyboard.SetTargetProperty(da, "StrokeDashOffset");
            sb.Children.Add(da);
        }
        // The storyboard is not started here; Flow.Set begins it.
        return new Flow { Halo = halo, Core = core, Sb = sb };
    }

    // ——————————— Temel çizgiler ———————————
    static Point P(double x, double y) => new(R1(x), R1(y));

    /// <summary>
    /// Negative sizes are clamped to 0. A null fill or stroke leaves that part unpainted.
    /// </summary>
    Rectangle Rect(double x, double y, double w, double h, string fill, string stroke = null, double sw = 0, double radius = 0, double opacity = 1)
    {
        var r = new Rectangle
        {
            Width = Math.Max(0, w), Height = Math.Max(0, h),
            Fill = fill == null ? null : Ui.B(fill),
            Stroke = stroke == null ? null : Ui.B(stroke), StrokeThickness = sw,
            RadiusX = radius, RadiusY = radius, Opacity = opacity,
        };
        Put(r, x, y);
        return r;
    }
    // anchor: 's' x=sol · 'm' x=orta · 'e' x=sağ
    TextBlock T(double x, double yBase, string text, double size, Windows.UI.Text.FontWeight weight, string color, char anchor = 's', int spacing = 0, double width = 420)
    {
        // yBase is a text baseline, not a top: the box top is yBase − size × BaseK, so size 19 at
        // oy + 29 puts the top at oy + 10.38. The int after anchor is CharacterSpacing in
        // thousandths of an em, and width only applies to 'm' and 'e'. So T(x, y, s, w, c, 'm',
        // 70) means spacing 70 with the default width 420.
        var tb = new TextBlock
        {
            Text = text, FontSize = size, FontWeight = weight,
            Foreground = Ui.B(color), CharacterSpacing = spacing,
            TextWrapping = TextWrapping.Wrap,   // yuvaya sığmıyorsa taşmasın
            IsHitTestVisible = false,
        };
        double x0 = x;
        // Centred and right anchors need a fixed Width so that TextAlignment has room to work. The
        // box is then shifted left by half of that width or all of it.
        if (anchor == 'm') { tb.Width = width; tb.TextAlignment = TextAlignment.Center; x0 = x - width / 2.0; }
        else if (anchor == 'e') { tb.Width = width; tb.TextAlignment = TextAlignment.Right; x0 = x - width; }
        Put(tb, x0, yBase - size * BaseK);   // satır-kutusu = em yüksekliği
        return tb;
    }
    // Tank/depo tabanının oturduğu zemin gölgesi
    void Floor(double cx, double cy, double rx, double ry)
    {
        // A radial gradient that fades to transparent at the rim makes a soft shadow ellipse
        // centred on (cx, cy).
        var rg = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Offset = 0, Color = Ui.C("#590C1929") },
                new GradientStop { Offset = 1, Color = Ui.C("#000C1929") },
            },
        };
        var el = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = rx * 2, Height = ry * 2, Fill = rg, IsHitTestVisible = false };
        Put(el, cx - rx, cy - ry);
    }
    /// <summary>
    /// Same shape as Floor, but it starts at opacity 0 and is returned. ApplyWell raises it to 0.85
    /// only while the pump runs.
    /// </summary>
    Microsoft.UI.Xaml.Shapes.Ellipse Glow(double cx, double cy, double rx, double ry)
    {
        var rg = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Offset = 0, Color = Ui.C("#7322D3EE") },
                new GradientStop { Offset = 1, Color = Ui.C("#0022D3EE") },
            },
        };
        var el = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = rx * 2, Height = ry * 2, Fill = rg, Opacity = 0, IsHitTestVisible = false };
        Put(el, cx - rx, cy - ry);
        return el;
    }

    // Tank: gövde arkası + dolum dikdörtgeni + parlak üst çizgi + tank görseli.
    // Dolum `Height = 0` ile başlar, `SetWater` ile yukarı kayar.
    Water Tank(double x, double y, double s, Brush fill, out Image img, string file = "tank.png", bool hit = true)
    {
        // The column spans the middle half of the tank image and 24.5% to 77.5% of its height. For
        // s = 120 that is x + 30, 60 wide, from y + 29.4 to y + 93. The back, the fill and the
        // highlight go down first, so the tank image drawn last overlays them.
        double wx = R1(x + Gx1 * s), ww = R1(0.5 * s);
        double cy = R1(y + Gy1 * s), by = R1(y + Gy2 * s);
        Rect(wx, cy, ww, by - cy, "#C9D9E7");
        var w = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = ww, Height = 0, Fill = fill, IsHitTestVisible = false };
        Put(w, wx, by);
        var hi = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = ww, Height = 3, Fill = Ui.B("#BDF3FF", 0.75), IsHitTestVisible = false };
        Put(hi, wx, by);
        img = Im(file, x, y, s, s, null, hit);
        return new Water { W = w, Hi = hi, Gy1 = cy, Gy2 = by };
    }
    static void SetWater(Water wt, double pct)
    {
        // NaN reads as empty, and values are clamped to 0..100. With s = 120 (Gy2 − Gy1 = 63.6),
        // 50% gives a fill 29.8 tall ending at Gy2. The highlight sits 1 px above the fill top.
        pct = Math.Clamp(double.IsNaN(pct) ? 0 : pct, 0, 100);
        // üstte 4'lük boşluk kalır — dolum çerçevenin üstüne taşmaz
        double y = wt.Gy2 - pct / 100 * (wt.Gy2 - wt.Gy1 - 4);
        Canvas.SetTop(wt.W, y); wt.W.Height = Math.Max(0, wt.Gy2 - y);
        Canvas.SetTop(wt.Hi, y - 1);
    }

    /// <summary>
    /// Animates opacity from → to and back forever, so one full cycle takes twice the given
    /// seconds.
    /// </summary>
    static Storyboard BlinkOf(UIElement target, double from, double to, double seconds)
    {
        var sb = new Storyboard();
        var da = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromSeconds(seconds)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(da, target); Storyboard.SetTargetProperty(da, "Opacity");
        sb.Children.Add(da);
        return sb;
    }

    // Kuyu/depo grupları: tıklamayı yakalayan üst katman.
    Ui.HandCanvas Group(int slot)
    {
        // With a null background the group's empty area is not hit-testable. Only hit-testable
        // children raise the tap: card rectangles and the tank, pump and meter images. Each group
        // is appended to Root, so later groups stack over earlier drawing.
        var g = new Ui.HandCanvas { Background = null };
        Root.Children.Add(g);
        g.Tapped += (_, _) => UnitTapped?.Invoke(slot);
        return g;
    }

    // ——————————— Yerleştirme ———————————
    public void Build(SistemData data, double aspect = 0)
    {
        // eski grupların animasyonları temizlenmeden önce durdurulur
        foreach (var wv in wells.Values) { wv.Flow.Sb.Stop(); wv.Blink.Stop(); }
        manTop?.Sb.Stop(); manBot?.Sb.Stop(); manOut?.Sb.Stop();
        outFlow?.Sb.Stop(); chemFlow?.Sb.Stop();
        dep?.DoorBlink.Stop();
        // Clearing Root drops all groups. The field resets below let Pause and Resume skip flows
        // that the new layout does not create.
        Root.Children.Clear();
        wells.Clear();
        manTop = manBot = manOut = outFlow = null; chemFlow = null;

        // Layout must be set before anything reads W, E, ManifoldX or DepotX. data may be null, in
        // which case the sections fall back to default names.
        Layout = SchemaLayout.Plan(data?.Kuyular, aspect);
        W = Layout.W;
        Root.Width = W; Root.Height = Layout.H;
        // Sections and Plant draw straight into Root. Each well method switches cur to its own
        // group and back.
        cur = Root;

        // Plant runs before the wells, so the well groups sit above the collector and depot.
        Sections(data);
        Plant();
        for (int r = 0; r < Layout.Ana.Count; r++) TopWell(r);
        for (int r = 0; r < Layout.Ayri.Count; r++) SideWell(r, data);
        cur = Root;
    }

    // ——————————— Bölüm başlıkları ———————————
    void Sections(SistemData data)
    {
        // Falls back to "Ana Depo" when data is null or the depot name is null or empty.
        string da = data?.Depo.Ad is { Length: > 0 } n ? n : "Ana Depo";
        // Top-row well names come from data by slot. When data is missing or the slot is past the
        // list, "Kuyu n" is used, with n = slot + 1. Example: wells A and B feeding depot X give
        // the subtitle "A · B → X → Şebeke"; with no top wells it is "X → Şebeke".
        var head = Layout.Ana.Select(a => data != null && a.Index < data.Kuyular.Count ? data.Kuyular[a.Index].Ad : "Kuyu " + (a.Index + 1)).ToList();
        string sub = string.Join(" · ", head) + (head.Count > 0 ? " → " : "") + da + " → Şebeke";
        SectionHead(16, 26, Fmt.Upper(da) + " HATTI", sub);

        // The dashed divider and the second heading appear only when some wells feed separate
        // depots. They are placed at TopSectionH from the layout.
        if (Layout.Ayri.Count > 0)
        {
            double top = Layout.TopSectionH;
            var sep = new Microsoft.UI.Xaml.Shapes.Line { X1 = 16, Y1 = 0, X2 = W - 16, Y2 = 0, Stroke = Ui.B("#C2D3E2"), StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4 / 3.0, 14 / 3.0 }, StrokeDashCap = PenLineCap.Round, IsHitTestVisible = false };
            Put(sep, 0, top - 4);
            SectionHead(16, top + 20, "AYRI DEPOLARA BAĞLI KUYULAR", "Bu kuyuların depolarına henüz cihaz takılmadı — yalnızca kuyular izleniyor");
        }
    }
    void SectionHead(double x, double yBase, string head, string sub)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, IsHitTestVisible = false };
        tb.Inlines.Add(new Run { Text = head, FontSize = 15, FontWeight = FontWeights.Black, Foreground = Ui.B("#0C1929"), CharacterSpacing = 130 });
        tb.Inlines.Add(new Run { Text = "     " + sub, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.B(Tag) });
        // 14.7 is the 15 pt head run times BaseK, so yBase is the heading's baseline, as in T. The
        // subtitle run shares that line.
        Put(tb, x, yBase - 15 * BaseK);
    }

    // Kuyunun toplama hattına bağlandığı parça: uçlarda dirsek, ana hat hizasında haç, arada te.
    string ManifoldFit(int j)
    {
        // A single top well runs straight into the depot line with no fitting. The first and last
        // rows bend with elbows. A middle row within 1 px of MainY meets the trunk with a cross,
        // and other middle rows with a tee. Three wells with the middle one at MainY give elbow,
        // cross, elbow.
        int n = Layout.Ana.Count;
        if (n == 1) return "none";
        if (j == 0 || j == n - 1) return "elbow";
        return Math.Abs(Layout.Ana[j].Y - MainY) < 1 ? "cross" : "tee";
    }

    void TopWell(int j)
    {
        var A = Layout.Ana[j]; int slot = A.Index, n = slot + 1; double cy = A.Y;
        string fit = ManifoldFit(j);
        var u = new WellVis { Slot = slot };
        u.G = Group(slot);
        cur = u.G;

        // oy = cy − 73 centres the 146-tall card on the pipe row.
        double oy = cy - CardH / 2;
        Rect(15, oy + 4, CardW, CardH, "#120C1929", null, 0, 14, 1);   // contactShadow
        // Red fault ring 3 px outside the card, invisible until ApplyWell reaches fault.
        u.Ring = Rect(11, oy - 3, 206, 152, null, "#EF4444", 3, 16, 0);
        u.Bg = Rect(CardX, oy, CardW, CardH, "#FFFFFF", "#D6E4EF", 1.5, 14, 1);
        u.Name = T(28, oy + 29, "KUYU " + n, 19, FontWeights.ExtraBold, "#0C1929", 's', 40);
        u.Led = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 12, Height = 12, Fill = Ui.B("#CBD5E1"), IsHitTestVisible = false };
        Put(u.Led, 190, oy + 14);

        u.PillBg = Rect(26, oy + 38, 176, 24, "#F1F5F9", null, 0, 12, 1);
        u.PillTx = T(114, oy + 55, "—", 12.5, FontWeights.ExtraBold, "#64748B", 'm', 70);
        u.Hz = T(52, oy + 98, "—", 25, FontWeights.ExtraBold, "#0C1929", 'm', 0, 74);
        u.Debi = T(114, oy + 98, "—", 25, FontWeights.ExtraBold, "#0C1929", 'm', 0, 74);
        u.Akim = T(176, oy + 98, "—", 25, FontWeights.ExtraBold, "#0C1929", 'm', 0, 74);
        T(52, oy + 115, "Hz", 12, FontWeights.SemiBold, "#64748B", 'm', 0, 60);
        T(114, oy + 115, "m³/h", 12, FontWeights.SemiBold, "#64748B", 'm', 0, 60);
        T(176, oy + 115, "A", 12, FontWeights.SemiBold, "#64748B", 'm', 0, 60);
        u.Sub = T(114, oy + 135, "", 12, FontWeights.SemiBold, "#64748B", 'm', 0, 190);

        // kuyu tankının çıkış ağzı boru hattıyla hizalı
        double ty = cy - NozY * WellTankS, px = WellTankX + NozR * WellTankS - 2;
        // The tank sits so that its outlet nozzle lies on cy. px is that nozzle's x: 230 + 0.891 ×
        // 120 − 2 = 334.92. The pump and the flowmeter are chained from it with gaps of 24 and 26.
        var pp = BoxOf(Pompa, px + 24, cy, DPipe);
        var fm = BoxOf(Debi, pp.X2 + 26, cy, DPipe);
        double mx = ManifoldX;
        // The pipe stops short of the collector so it meets the fitting rather than running
        // through it. It ends at mx for a lone well, at mx − 19 at an elbow, and at mx − 14 at a
        // tee or cross. The flow line is still drawn all the way to mx.
        double end = fit == "none" ? mx : mx - (fit == "elbow" ? DMain : 15) + 1;
        HPipe(px, end, cy, DPipe);
        RingH(px + 14, cy, DPipe); RingH(fm.X2 + 18, cy, DPipe);
        u.Flow = AddFlow(new[] { new[] { P(px, cy), P(mx, cy) } });
        // Drawn before the pump image so the glow shows behind it, centred a little below the
        // pipe.
        u.Glow = Glow((pp.X1 + pp.X2) / 2, cy + 6, pp.W * 0.62, pp.H * 0.5);
        u.Pump = Place("pompa.png", pp); u.FmImg = Place("debimetre.png", fm);
        Floor(WellTankX + WellTankS / 2, ty + WellTankS - 2, 45.6, 7);
        // The tank is drawn after the pipe and the flow, so its image covers the start of the
        // pipe.
        u.Water = Tank(WellTankX, ty, WellTankS, waterBrush, out u.TankImg);
        u.Lvl = T(WellTankX + WellTankS / 2, ty + 0.58 * WellTankS, "", 20, FontWeights.Black, "#FFFFFF", 'm', 0, 110);
        T((pp.X1 + pp.X2) / 2, pp.Y - 3, "POMPA", 11.5, FontWeights.ExtraBold, Tag, 'm', 100);
        T((fm.X1 + fm.X2) / 2, fm.Y - 3, "DEBİMETRE", 11.5, FontWeights.ExtraBold, Tag, 'm', 100);
        u.Fm = T((fm.X1 + fm.X2) / 2, cy + 33, "", 14, FontWeights.Bold, "#0E7490", 'm', 0, 140);
        // The storyboard is created now but only begun when ApplyWell sees a fault.
        u.Blink = WellBlink(u);
        Hover(u);
        // Registered by slot before cur goes back to Root.
        wells[slot] = u;
        cur = Root;
    }

    // Ayrı depoya bağlı kuyu: kart üstte, altında tank → pompa → debimetre → silik depo.
    void SideWell(int j, SistemData data)
    {
        // Side wells stack a 60-tall card over a row of tank, pump and flowmeter, all positioned
        // from the layout's A.CardX and A.CardTop.
        var A = Layout.Ayri[j]; int slot = A.Index, n = slot + 1; double vx = A.CardX, oy = A.CardTop;
        double sz = Layout.SideCardW;
        var u = new WellVis { Slot = slot };
        u.G = Group(slot);
        cur = u.G;
        Rect(vx + 1, oy + 4, sz, SchemaLayout.SideCardH, "#120C1929", null, 0, 13, 1);
        u.Ring = Rect(vx - 3, oy - 3, sz + 6, 66, null, "#EF4444", 3, 15, 0);
        u.Bg = Rect(vx, oy, sz, SchemaLayout.SideCardH, "#FFFFFF", "#D6E4EF", 1.5, 13, 1);
        u.Name = T(vx + 16, oy + 27, "KUYU " + n, 19, FontWeights.ExtraBold, "#0C1929", 's', 40);
        u.Sub = T(vx + 16, oy + 48, "", 12, FontWeights.SemiBold, "#64748B", 's', 0, 420);
        u.PillBg = Rect(vx + 168, oy + 18, 116, 24, "#F1F5F9", null, 0, 12, 1);
        u.PillTx = T(vx + 226, oy + 35, "—", 12.5, FontWeights.ExtraBold, "#64748B", 'm', 70, 116);
        u.Led = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 10, Height = 10, Fill = Ui.B("#CBD5E1"), IsHitTestVisible = false };
        Put(u.Led, vx + sz - 19, oy + 9);
        // değerler kartın sağ kenarına hizalı kalır
        double cr = vx + sz;
        u.Hz = T(cr - 170, oy + 33, "—", 25, FontWeights.ExtraBold, "#0C1929", 'm', 0, 70);
        u.Debi = T(cr - 104, oy + 33, "—", 25, FontWeights.ExtraBold, "#0C1929", 'm', 0, 70);
        u.Akim = T(cr - 42, oy + 33, "—", 25, FontWeights.ExtraBold, "#0C1929", 'm', 0, 60);
        T(cr - 170, oy + 51, "Hz", 12, FontWeights.SemiBold, "#64748B", 'm', 0, 60);
        T(cr - 104, oy + 51, "m³/h", 12, FontWeights.SemiBold, "#64748B", 'm', 0, 60);
        T(cr - 42, oy + 51, "A", 12, FontWeights.SemiBold, "#64748B", 'm', 0, 60);

        // The 104 tank starts 14 below the card. sLy = ty + 0.574 × 104 puts its outlet on the
        // pipe, and sLx = tx + 0.891 × 104 − 2 is the outlet x.
        double ts = SchemaLayout.SideTankS;
        double tx = vx + 4, ty = oy + SchemaLayout.SideCardH + SchemaLayout.SideGap, sLy = ty + NozY * ts, sLx = tx + NozR * ts - 2;
        var pp = BoxOf(Pompa, sLx + 20, sLy, DPipe);
        var fm = BoxOf(Debi, pp.X2 + 22, sLy, DPipe);
        // The ghost depot's right edge matches the card's. xa is the depot's inlet nozzle (NozL)
        // plus 4, where the pipe and the flow end.
        double bpx = vx + sz - ts, xa = bpx + NozL * ts + 4;
        HPipe(sLx, xa, sLy, DPipe);
        RingH(sLx + 12, sLy, DPipe); RingH(fm.X2 + 16, sLy, DPipe); RingH(xa - 8, sLy, DPipe);
        u.Flow = AddFlow(new[] { new[] { P(sLx, sLy), P(xa, sLy) } });
        u.Glow = Glow((pp.X1 + pp.X2) / 2, sLy + 6, pp.W * 0.62, pp.H * 0.5);
        u.Pump = Place("pompa.png", pp); u.FmImg = Place("debimetre.png", fm);
        Floor(tx + 52, ty + ts - 2, 39.52, 6);
        u.Water = Tank(tx, ty, ts, waterBrush, out u.TankImg);
        u.Lvl = T(tx + 52, ty + 0.58 * ts, "", 18, FontWeights.Black, "#FFFFFF", 'm', 0, 100);
        T((pp.X1 + pp.X2) / 2, pp.Y - 3, "POMPA", 11.5, FontWeights.ExtraBold, Tag, 'm', 100);
        T((fm.X1 + fm.X2) / 2, fm.Y - 3, "DEBİMETRE", 11.5, FontWeights.ExtraBold, Tag, 'm', 100);
        u.Fm = T((fm.X1 + fm.X2) / 2, sLy + 31, "", 14, FontWeights.Bold, "#0E7490", 'm', 0, 140);
        u.Blink = WellBlink(u);
        Hover(u);
        wells[slot] = u;
        cur = Root;
        // Depot name for the ghost. Falls back to "Bağlı depo" when data is missing or the slot is
        // past the list.
        string hedef = data != null && slot < data.Kuyular.Count ? data.Kuyular[slot].Hedef : "Bağlı depo";
        // Called after cur is back on Root, so the ghost tank lies outside the well's group and
        // tapping it does not raise UnitTapped.
        GhostDepot(bpx, ty, ts, hedef);
    }

    // Cihaz takılmamış depo da planda görünür, silik.
    void GhostDepot(double x, double y, double s, string ad)
    {
        // Hit-testable so that its tooltip can show. Drawn at 42% opacity.
        var g = Im("tank-gri.png", x, y, s, s, null, true);
        g.Opacity = 0.42;
        ToolTipService.SetToolTip(g, ad + " — bu depoya henüz cihaz takılmadı");
        double ly = y + 0.51 * s;
        T(x + s / 2, ly - 2, "CİHAZ", 11, FontWeights.Black, "#94A3B8", 'm', 100, 100);
        T(x + s / 2, ly + 12, "YOK", 11, FontWeights.Black, "#94A3B8", 'm', 100, 100);
        T(x + s / 2, y + 6, Fmt.Upper(ad), 11.5, FontWeights.ExtraBold, Tag, 'm', 100, 220);
    }

    static Storyboard WellBlink(WellVis u)
    {
        var sb = new Storyboard();
        // The ring dips to 0.25 and the LED to 0.35, and both come back, 0.55 s each way.
        // One storyboard drives both, so they stay in step.
        foreach (var (target, from) in new[] { (u.Ring as UIElement, 0.25), (u.Led, 0.35) })
        {
            var da = new DoubleAnimation { From = 1.0, To = from, Duration = new Duration(TimeSpan.FromSeconds(0.55)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            Storyboard.SetTarget(da, target); Storyboard.SetTargetProperty(da, "Opacity");
            sb.Children.Add(da);
        }
        return sb;
    }

    // `hover:brightness-110` karşılığı
    void Hover(WellVis u)
    {
        // Hover only changes the card border; CardStroke picks the colour.
        u.G.PointerEntered += (_, _) => { u.Hover = true; CardStroke(u); };
        u.G.PointerExited += (_, _) => { u.Hover = false; CardStroke(u); };
    }
    /// <summary>
    /// Fault red wins over the hover accent, so a faulted card keeps its red border under the
    /// pointer.
    /// </summary>
    static void CardStroke(WellVis u) =>
        u.Bg.Stroke = Ui.B(u.St == "fault" ? "#EF4444" : (u.Hover ? "#0891B2" : "#D6E4EF"));

    // ——————————— Toplama hattı + depo + çıkış ———————————
    void Plant()
    {
        // mx is the collector's x, dx the depot inlet 37 past the depot's left edge, and n the
        // number of top-row wells.
        double mx = ManifoldX;
        double depotX = DepotX, dx = depotX + 33 + 4;
        int n = Layout.Ana.Count;

        // The vertical trunk runs between the first and last rows, trimmed by DMain − 1 at each
        // end where the elbows sit. The horizontal run to the depot starts 14 to the right of mx.
        if (n >= 2)
        {
            double y0 = Layout.Ana[0].Y, y1 = Layout.Ana[n - 1].Y;
            bool crossed = false;
            VPipe(mx, y0 + DMain - 1, y1 - DMain + 1, DMain);
            HPipe(mx + 15 - 1, dx, MainY, DMain);
            Elbow(mx, y0, DMain, "LD"); Elbow(mx, y1, DMain, "LU");
            for (int j = 1; j < n - 1; j++)
            {
                // A middle row gets a cross if it lies on the main line, and a left-facing tee
                // otherwise.
                if (ManifoldFit(j) == "cross") { crossed = true; Cross(mx, MainY, DMain); }
                else Tee(mx, Layout.Ana[j].Y, DMain, 'L');
            }
            // When no middle row sits on the main line, a right-facing tee at MainY joins the
            // trunk to the depot run.
            if (!crossed) Tee(mx, MainY, DMain, 'R');
            T(mx, y0 - 24, "TOPLAMA HATTI", 13, FontWeights.ExtraBold, Lbl, 'm', 120, 220);
            // The top and bottom halves each animate toward MainY, so the flow converges on the
            // junction.
            manTop = AddFlow(new[] { new[] { P(mx, y0), P(mx, MainY) } });
            manBot = AddFlow(new[] { new[] { P(mx, y1), P(mx, MainY) } });
        }
        else if (n == 1) { HPipe(mx - 1, dx, MainY, DMain); RingH(mx + 2, MainY, DMain); }

        // With no top wells, nothing feeds the depot and neither a collector flow nor a sum badge
        // is drawn.
        if (n >= 1)
        {
            double lastY = Layout.Ana[n - 1].Y;
            RingH(dx - 8, MainY, DMain);
            manOut = AddFlow(new[] { new[] { P(mx, MainY), P(dx, MainY) } });
            Rect(mx - 105, lastY + 38, 170, 34, "#ECFEFF", "#67E8F9", 1, 17, 1);
            // The Σ badge hangs under the last top row, centred near the collector.
            sumIn = T(mx - 20, lastY + 61, "Σ — m³/h", 17, FontWeights.ExtraBold, "#0E7490", 'm', 0, 170);
        }

        // — Ana depo
        double cx = depotX + DepotS / 2, T0 = DepotTop;
        // Slot −1 marks the depot for UnitTapped.
        dep = new DepotVis { G = Group(-1) };
        cur = dep.G;
        Floor(cx, T0 + DepotS - 4, 120, 13);
        dep.Water = Tank(depotX, T0, DepotS, waterBrush, out dep.TankImg);
        dep.Pct = T(cx, T0 + 0.57 * DepotS, "", 50, FontWeights.Black, "#FFFFFF", 'm', 0, 240);
        dep.Name = T(cx, T0 - 38, "ANA DEPO", 22, FontWeights.Black, "#0C1929", 'm', 120, 360);
        dep.ChipBg = Rect(cx - 62, T0 - 30, 124, 26, "#F1F5F9", "#CBD5E1", 1, 13, 1);
        dep.ChipTx = T(cx, T0 - 12, "—", 12.5, FontWeights.ExtraBold, "#64748B", 'm', 70, 124);
        // Door indicator below the depot: an outlined frame, a leaf rectangle, the KAPI label and
        // a value text.
        double kx = cx - 92, ky = T0 + DepotS + 6;
        dep.DoorBg = Rect(kx, ky, 184, 40, "#FFFFFF", "#D6E4EF", 1, 11, 1);
        Rect(kx + 16, ky + 7, 18, 26, "#E2E8F0", "#94A3B8", 1, 1.5, 1);
        dep.DoorLeaf = Rect(kx + 17.5, ky + 8.5, 15, 24.5, "#64748B");
        // kapı kanadı sol kenarından açılır
        dep.DoorLeaf.RenderTransform = new ScaleTransform { ScaleX = 1.0, CenterX = 0 };
        dep.DoorK = T(kx + 46, ky + 26, "KAPI", 12.5, FontWeights.ExtraBold, "#64748B", 's', 100, 420);
        dep.DoorV = T(kx + 92, ky + 27, "—", 17, FontWeights.Black, "#94A3B8", 's', 0, 420);
        // Pulses the door background from 1 to 0.45, 0.5 s each way. It is not started here, and
        // Build stops it before a rebuild.
        dep.DoorBlink = BlinkOf(dep.DoorBg, 1, 0.45, 0.5);
        cur = Root;

        // — Çıkış hattı: debimetre → vana → şebeke
        double outY = MainY;
        // ox is the depot's outlet nozzle, at 0.891 of its side less 4. A positive E widens the
        // gaps before the outlet flowmeter and before the valve.
        double ox = depotX + NozR * DepotS - 4;
        var fm = BoxOf(Debi, ox + 30 + 0.1 * E, outY, DMain);
        var va = BoxOf(Vana, fm.X2 + 36 + 0.10 * E, outY, DMain);
        // şebeke simgesi sağ kenara hizalı kalsın (4px pay)
        double Swidth = Sebeke.W * (DMain / Sebeke.Pd);
        // Swidth is the network icon's width at DMain, 200 × 20/30 ≈ 133.3. So the icon ends about
        // 4 px from the right edge, whatever W is.
        var seb = BoxOf(Sebeke, W - Swidth - 4, outY, DMain);
        // The outlet pipe stops 2 px inside the network icon, and the flow stops 4 px inside it.
        HPipe(ox, seb.X1 + 2, outY, DMain);
        RingH(ox + 14, outY, DMain); RingH(va.X2 + 40, outY, DMain);
        outFlow = AddFlow(new[] { new[] { P(ox, outY), P(seb.X1 + 4, outY) } });
        Place("debimetre.png", fm, hit: false);
        // The network icon is kept in spray and starts at opacity 0.45.
        spray = Place("sebeke.png", seb, hit: false); spray.Opacity = 0.45;
        T((fm.X1 + fm.X2) / 2, fm.Y - 7, "ÇIKIŞ DEBİMETRESİ", 13, FontWeights.ExtraBold, Lbl, 'm', 100, 260);
        // Value text at a fixed y of 288, below the outlet line at MainY.
        dFm = T((fm.X1 + fm.X2) / 2, 288, "—", 20, FontWeights.ExtraBold, "#0E7490", 'm', 0, 200);
        T(seb.X2 - 34, seb.Y + seb.H + 24, "ŞEBEKE", 13, FontWeights.ExtraBold, Lbl, 'm', 100, 140);

        // — Klor dozajı (sağ alt)
        double ch = R1(84 * DozH / DozW), tn = R1(va.X2 + 122 + 0.20 * E);
        // tn is the x of the chlorine line, 122 + 0.2E past the valve. The dosing pump image (84
        // wide, ch tall) spans clp to clm on that line, shifted left by DozFx of its width.
        double clx = R1(tn - DozFx * 84), clp = R1(6.8 * 40);
        double clm = R1(clp + ch), tly = R1(clm + 24);
        // sx is where the tank's outlet meets the horizontal chlorine pipe, 58 to the left of tn.
        double sx = R1(tn - 58);
        // tx and ty put the 100 tank's right nozzle (NozR) at sx + 2 and its nozzle height (NozY)
        // on tly. clkY is the dosing point just below the main line at MainY.
        double tx = R1(sx + 2 - NozR * 100), ty = R1(tly - NozY * 100), clkY = R1(250);
        Floor(tx + 50, ty + 100 - 2, 36, 5);
        // Pipes run from the tank to the elbow and up into the pump bottom, then from the pump top
        // up to the dosing point, where a flange sits.
        HPipe(sx, tn - 8 + 1, tly, 8);
        VPipe(tn, tly - 8 + 1, clm - 2, 8);
        Elbow(tn, tly, 8, "LU");
        VPipe(tn, clkY - 2, clp + 4, 8);
        RingV(tn, clkY + 6, 8);
        // Two sub-paths: tank → elbow → pump inlet at clm, and pump outlet at clp → dosing point.
        // No flow is drawn across the pump body.
        chemFlow = AddFlow(new[] { P(sx, tly), P(tn, tly), P(tn, clm) }, new[] { P(tn, clp), P(tn, clkY) });
        cpump = Im("klor-pompa.png", clx, clp, 84, ch);
        chemWater = Tank(tx, ty, 100, chemBrush, out _, hit: false);   // tıklanamaz
        dKlor = T(tx + 50, ty + 0.58 * 100, "", 16, FontWeights.Black, "#FFFFFF", 'm', 0, 100);
        T(tx + 50, ty - 2, "KLOR TANKI", 13, FontWeights.ExtraBold, Lbl, 'm', 100, 180);
        T(clx + 84 + 10, clp + ch * 0.42, "KLOR DOZAJ", 13, FontWeights.ExtraBold, Lbl, 's', 100);
        T(clx + 84 + 10, clp + ch * 0.42 + 17, "POMPASI", 13, FontWeights.ExtraBold, Lbl, 's', 100);
    }

    // ——————————— Durum ———————————
    static string Durum(KuyuSlot k)
    {
        // Checked in order: a null or undefined unit is none, offline is off, any fault flag or a
        // bad energy rating is fault, and otherwise Calisiyor picks run or stop. An offline unit
        // is always reported as off, never as fault.
        if (k == null || !k.Tanimli) return "none";
        if (!k.Online) return "off";
        if (k.Ariza || k.AcilStop || k.ElektrikYok || EnergyIssue(k) != null) return "fault";
        return k.Calisiyor ? "run" : "stop";
    }

    /// <summary>
    /// Returns the worst finding's title (Overall's Sub) only when its tone is "bad". No energy
    /// data, or an offline unit, gives null. Durum uses it too, so an energy problem alone marks the
    /// unit as fault.
    /// </summary>
    public static string EnergyIssue(KuyuSlot k)
    {
        var e = k.Energy;
        if (e == null || !k.Online) return null;
        var a = EnergyAnalysis.Overall(e, EnergyAnalysis.Analyze(e));
        return a.Tone == "bad" ? a.Sub : null;
    }
    /// <summary>
    /// Checks Ariza first, then emergency stop, then missing mains voltage, then the energy title.
    /// The inverter text is used when ArizaKisa is empty, and the result is empty when nothing
    /// applies.
    /// </summary>
    static string FaultReason(KuyuSlot k) => k.Ariza ? (k.ArizaKisa != "" ? k.ArizaKisa : "İnverter arızası")
                                         : k.AcilStop ? "Acil stop butonu basılı"
                                         : k.ElektrikYok ? "Şebeke gerilimi yok"
                                         : EnergyIssue(k) is { } big ? big : "";
    /// <summary>
    /// Fault labels check emergency stop before mains voltage and Ariza. The remaining case, stop,
    /// shows manual mode or standby.
    /// </summary>
    static string PillText(KuyuSlot k, string st) => st switch
    {
        "none" => "TANIMSIZ", "off" => "ÇEVRİMDIŞI", "run" => "ÇALIŞIYOR",
        "fault" => k.AcilStop ? "ACİL STOP" : k.ElektrikYok ? "ELEKTRİK YOK"
                 : k.Ariza ? "ARIZA" : "ENERJİ SORUNU",
        _ => k.Mod == "manuel" ? "DURDU · MANUEL" : "BEKLEMEDE",
    };

    /// <summary>
    /// Only flows that are on get paused, so hidden flows stay stopped. The null check covers flows
    /// the current layout did not create.
    /// </summary>
    public void Pause()
    {
        foreach (var f in new[] { manTop, manBot, manOut, outFlow, chemFlow }.Concat(wells.Values.Select(w => w.Flow)))
            if (f != null && f.On) f.Sb.Pause();
    }
    /// <summary>
    /// Mirror of Pause: only flows that are on are resumed, so hidden flows stay stopped.
    /// </summary>
    public void Resume()
    {
        foreach (var f in new[] { manTop, manBot, manOut, outFlow, chemFlow }.Concat(wells.Values.Select(w => w.Flow)))
            if (f != null && f.On) f.Sb.Resume();
    }

    /// <summary>
    /// Writes only when the text changes, and ignores a null block.
    /// </summary>
    static void Set(TextBlock tb, string text) { if (tb != null && tb.Text != text) tb.Text = text; }

    static void ApplyWell(WellVis u, string st)
    {
        // St starts as "", so the first call always applies, and later calls with the same status
        // do nothing.
        if (u.St == st) return;
        string old = u.St;
        u.St = st;
        // Offline and undefined units are drawn greyed: grey images, lower opacities and grey
        // value text.
        bool gray = st is "off" or "none";
        u.Led.Fill = Ui.B(st switch { "run" => "#22C55E", "stop" => "#F59E0B", "fault" => "#EF4444", _ => "#CBD5E1" });
        var (pb, ps, pt) = st switch
        {
            "run" => ("#DCFCE7", "#86EFAC", "#047857"), "stop" => ("#FFF7ED", "#FDBA74", "#C2410C"),
            "fault" => ("#DC2626", (string)null, "#FFFFFF"), _ => ("#F1F5F9", (string)null, "#64748B"),
        };
        u.PillBg.Fill = Ui.B(pb); u.PillBg.Stroke = ps != null ? Ui.B(ps) : null; u.PillBg.StrokeThickness = ps != null ? 1 : 0;
        u.PillTx.Foreground = Ui.B(pt);
        var main = Ui.B(gray ? "#94A3B8" : "#0C1929");
        u.Hz.Foreground = u.Debi.Foreground = u.Akim.Foreground = main;
        u.Sub.Foreground = Ui.B(st == "fault" ? "#BE123C" : "#64748B");
        u.Pump.Source = Ui.Img(gray ? "pompa-gri.png" : "pompa.png");
        u.FmImg.Source = Ui.Img(gray ? "debimetre-gri.png" : "debimetre.png");
        u.TankImg.Source = Ui.Img(gray ? "tank-gri.png" : "tank.png");
        // A stopped pump dims to 0.85; running and faulted pumps stay fully opaque.
        u.Pump.Opacity = gray ? 0.5 : st == "stop" ? 0.85 : 1;
        u.FmImg.Opacity = gray ? 0.5 : 1;
        u.TankImg.Opacity = gray ? 0.55 : 1;
        u.Glow.Opacity = st == "run" ? 0.85 : 0;
        u.Bg.Opacity = gray ? 0.85 : 1;
        CardStroke(u);
        // Entering fault shows the ring and starts the blink. Leaving fault, or the very first
        // apply, stops the blink and resets ring and LED opacity. Other changes leave them alone,
        // since the ring is already hidden.
        if (st == "fault") { u.Ring.Opacity = 1; u.Blink.Begin(); }
        else if (old == "fault" || old == "")
        { u.Blink.Stop(); u.Ring.Opacity = 0; u.Led.Opacity = 1; }
    }

    /// <summary>
    /// Restyles the last Build from a snapshot and returns what ScadaPage shows around it. A slot
    /// past the well list reads as undefined. Only running wells count as Calisan, and only running
    /// top-row wells feed AnaDebi and the collector halves on their side of MainY. Depot flags count
    /// only while the depot is defined and online, as in EventLog.
    /// </summary>
    public SchemaSummary Update(SistemData s)
    {
        var m = new SchemaSummary { Zaman = s.Zaman };
        bool up = false, down = false, feed = false;
        foreach (var u in wells.Values.OrderBy(w => w.Slot))
        {
            var k = u.Slot < s.Kuyular.Count ? s.Kuyular[u.Slot] : null;
            string st = Durum(k), why = st == "fault" ? FaultReason(k) : "";
            string ad = k?.Ad is { Length: > 0 } a ? a : "Kuyu " + (u.Slot + 1);
            ApplyWell(u, st);
            Set(u.Name, Fmt.Upper(ad));
            Set(u.PillTx, PillText(k, st));
            Set(u.Sub, st == "fault" ? why : k?.Istasyon ?? "");
            Set(u.Hz, Fmt.N(k?.Hz, 1)); Set(u.Debi, Fmt.N(k?.Debi, 1)); Set(u.Akim, Fmt.N(k?.Akim, 1));
            Set(u.Fm, st is "off" or "none" ? "" : Fmt.Unit(k.Debi, 1, "m³/h"));
            Set(u.Lvl, k?.Seviye is double lv ? "%" + Fmt.N(lv, 0) : "");
            SetWater(u.Water, k?.Seviye ?? 0);
            bool run = st == "run";
            u.Flow.Set(run);
            if (st != "none") m.Toplam++;
            if (run) m.Calisan++;
            if (st is "fault" or "off") m.Alarms.Add(new SchemaAlarm(ad, st == "fault" ? why : "Bağlantı yok", u.Slot));
            var top = Layout.Ana.FindIndex(x => x.Index == u.Slot);
            if (run && top >= 0)
            {
                m.AnaDebi += k.Debi ?? 0; feed = true;
                up |= Layout.Ana[top].Y < MainY; down |= Layout.Ana[top].Y > MainY;
            }
        }
        manTop?.Set(up); manBot?.Set(down); manOut?.Set(feed);
        Set(sumIn, "Σ " + Fmt.N(m.AnaDebi, 1) + " m³/h");

        var d = s.Depo;
        string da = d.Ad is { Length: > 0 } ? d.Ad : "Ana Depo";
        bool on = d.Tanimli && d.Online;
        m.KlorKnown = on && d.KlorBitti != null; m.KlorLow = on && d.KlorBitti == true;
        m.KapiKnown = on && d.KapiAcik != null; m.KapiAcik = on && d.KapiAcik == true;
        Set(dep.Name, Fmt.Upper(da));
        SetWater(dep.Water, d.Seviye ?? 0);
        Set(dep.Pct, d.Seviye is double dl ? "%" + Fmt.N(dl, 0) : "");
        // Chip: undefined and offline are grey, chlorine out or door open red, otherwise green.
        string dst = !d.Tanimli ? "none" : !d.Online ? "off" : m.KlorLow || m.KapiAcik ? "fault" : "run";
        if (dep.St != dst)
        {
            dep.St = dst;
            bool gray = dst is "off" or "none";
            var (cb, cs, ct) = dst switch
            {
                "run" => ("#DCFCE7", "#86EFAC", "#047857"), "fault" => ("#DC2626", "#DC2626", "#FFFFFF"),
                _ => ("#F1F5F9", "#CBD5E1", "#64748B"),
            };
            dep.ChipBg.Fill = Ui.B(cb); dep.ChipBg.Stroke = Ui.B(cs); dep.ChipTx.Foreground = Ui.B(ct);
            dep.TankImg.Source = Ui.Img(gray ? "tank-gri.png" : "tank.png");
            dep.TankImg.Opacity = gray ? 0.55 : 1;
        }
        Set(dep.ChipTx, dst switch
        {
            "none" => "TANIMSIZ", "off" => "ÇEVRİMDIŞI", "fault" => m.KlorLow ? "KLOR BİTTİ" : "KAPI AÇIK", _ => "NORMAL",
        });
        // Door: an open door turns the box red, swings the leaf open and starts the blink.
        string door = !m.KapiKnown ? "unknown" : m.KapiAcik ? "open" : "closed";
        if (dep.Door != door)
        {
            dep.Door = door;
            bool open = door == "open";
            var (bg, bd, fg) = door switch
            {
                "open" => ("#FEE2E2", "#EF4444", "#DC2626"), "closed" => ("#FFFFFF", "#D6E4EF", "#047857"),
                _ => ("#FFFFFF", "#D6E4EF", "#94A3B8"),
            };
            dep.DoorBg.Fill = Ui.B(bg); dep.DoorBg.Stroke = Ui.B(bd); dep.DoorV.Foreground = Ui.B(fg);
            dep.DoorV.Text = open ? "AÇIK" : door == "closed" ? "KAPALI" : "—";
            dep.DoorLeaf.Fill = Ui.B(open ? "#DC2626" : "#64748B");
            ((ScaleTransform)dep.DoorLeaf.RenderTransform).ScaleX = open ? 0.3 : 1;
            if (open) dep.DoorBlink.Begin(); else dep.DoorBlink.Stop();
        }
        chemWater.W.Fill = m.KlorLow ? chemLowBrush : chemBrush;
        SetWater(chemWater, m.KlorKnown ? 70 : 0);
        Set(dKlor, !m.KlorKnown ? "" : m.KlorLow ? "BİTTİ" : "VAR");
        if (m.KlorLow) m.Alarms.Add(new SchemaAlarm(da, "Klor bitti", -1));
        if (m.KapiAcik) m.Alarms.Add(new SchemaAlarm(da, "Kapı açık", -1));

        // Outlet: water leaves while the last period carried any; chlorine doses into it then.
        bool outOn = on && d.CikisLitre > 0;
        outFlow.Set(outOn);
        spray.Opacity = outOn ? 1 : 0.45;
        chemFlow.Set(outOn && m.KlorKnown && !m.KlorLow);
        Set(dFm, Fmt.Unit(d.CikisDebi, 1, "m³/h"));
        m.OutText = Fmt.Litre(d.CikisLitre);
        m.OutSub = "son periyot" + (d.CikisDebi is double cd ? " · " + Fmt.N(cd, 1) + " m³/h" : "");
        return m;
    }

    // ——————————— Görsel kayıtları ———————————
    sealed class Water
    {
        /// <summary>
        /// Fill rectangle; SetWater moves its top and sets its height.
        /// </summary>
        public Rectangle W;
        /// <summary>
        /// Highlight line riding on the fill's top edge.
        /// </summary>
        public Rectangle Hi;
        /// <summary>
        /// Top and bottom y of the fillable column, as computed by Tank.
        /// </summary>
        public double Gy1;
        public double Gy2;
    }

    /// <summary>
    /// A pair of dashed paths plus the storyboard that slides their dashes.
    /// </summary>
    sealed class Flow
    {
        public Path Halo;
        public Path Core;
        public Storyboard Sb;
        public bool On;

        /// <summary>
        /// Setting the current value again does nothing. On shows both paths and begins the
        /// storyboard; off hides them and stops it. On starts false, matching the hidden paths.
        /// </summary>
        public void Set(bool on)
        {
            if (on == On) return;
            On = on;
            Halo.Opacity = Core.Opacity = on ? 1 : 0;
            if (on) Sb.Begin();
            else Sb.Stop();
        }
    }

    /// <summary>
    /// Handles to one well's elements, kept for ApplyWell and hover. Slot is the data index, shown
    /// as KUYU slot + 1.
    /// </summary>
    sealed class WellVis
    {
        public int Slot;
        public Ui.HandCanvas G;
        public Rectangle Bg;
        public Rectangle Ring;
        public Rectangle PillBg;
        public Microsoft.UI.Xaml.Shapes.Ellipse Led;
        public Microsoft.UI.Xaml.Shapes.Ellipse Glow;
        public TextBlock PillTx;
        public TextBlock Name;
        public TextBlock Sub;
        public TextBlock Hz;
        public TextBlock Debi;
        public TextBlock Akim;
        public TextBlock Fm;
        public TextBlock Lvl;
        public Image Pump;
        public Image FmImg;
        public Image TankImg;
        public Water Water;
        public Flow Flow;
        public Storyboard Blink;
        /// <summary>
        /// True while the pointer is over the group; read by CardStroke.
        /// </summary>
        public bool Hover;
        /// <summary>
        /// Last applied status; "" means none has been applied yet.
        /// </summary>
        public string St = "";
    }

    /// <summary>
    /// Handles to the main depot's elements, built in Plant. St and Door start empty.
    /// </summary>
    sealed class DepotVis
    {
        public Ui.HandCanvas G;
        public Image TankImg;
        public TextBlock Name;
        public TextBlock ChipTx;
        public TextBlock Pct;
        public TextBlock DoorK;
        public TextBlock DoorV;
        public Rectangle ChipBg;
        public Rectangle DoorBg;
        public Rectangle DoorLeaf;
        public Water Water;
        public Storyboard DoorBlink;
        public string St = "";
        public string Door = "";
    }
}
}
