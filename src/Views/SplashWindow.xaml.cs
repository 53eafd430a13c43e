/*
 * Sets up a fixed-size borderless window centred on the work area, fills a four-row checklist and
 * a canvas scene of pump, pipe and tank, and starts a 16 ms timer that eases the displayed
 * progress toward a target value. That one eased value drives the progress bar, the percentage
 * text and the water level in the tank. RunAsync must be called after construction: it moves each
 * step from run to done, raises the target, waits for hub initialisation, keeps the window open
 * for at least 3000 ms, stops both animations and then invokes the callback. Steps are addressed
 * by index 0–3, so the order of the AddStep calls matters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using Obdavel.Scada.Core;

namespace Obdavel.Scada.Views;

/// <summary>Açılış ekranı — 3 sn, koyu kurumsal, ilerleme + boru/pompa/depo sahnesi.</summary>
public sealed partial class SplashWindow : Window
{
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Logical size, which the constructor multiplies by the DPI scale to get the physical pixel
    /// size.
    /// </summary>
    const int Wd = 940, Hd = 560;
    /// <summary>
    /// Index i here matches the i-th row added to the Steps panel.
    /// </summary>
    readonly List<Step> steps = new();
    readonly DispatcherQueueTimer anim;
    /// <summary>
    /// shown is what is on screen and target is where it is heading, both on the 0–100 scale of the
    /// progress bar.
    /// </summary>
    double shown, target;
    Rectangle water, waterHi;
    /// <summary>
    /// Canvas y of the top and bottom of the tank's water column; SetWater maps percentages between
    /// these two values.
    /// </summary>
    double gy1, gy2;
    Storyboard flowSb;

    sealed class Step { public Grid Icon; public TextBlock Text; }

    public SplashWindow()
    {
        InitializeComponent();
        Title = "Rennevo SCADA";
        var hwnd = WindowNative.GetWindowHandle(this);
        // Pencere boyutu, araç çubuğu ile aynı piksel oranı olsun (DPI -> mantık px).
        double scale = Math.Max(1, GetDpiForWindow(hwnd) / 96.0);
        var p = OverlappedPresenter.Create();
        p.IsResizable = false; p.IsMaximizable = false; p.IsMinimizable = false;
        p.SetBorderAndTitleBar(false, false);
        AppWindow.SetPresenter(p);
        // Example: at 144 DPI the scale is 1.5, so the window becomes 1410×840 physical pixels.
        int pw = (int)(Wd * scale), ph = (int)(Hd * scale);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(pw, ph));
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.Move(new Windows.Graphics.PointInt32(area.X + (area.Width - pw) / 2, area.Y + (area.Height - ph) / 2));
        // Pencere ikonu (exe ikonuyla aynı) + DWM: yuvarlatılmış kenar, ince çerçeve.
        try
        {
            // A failure to set the icon or the corner style is swallowed, so the window still
            // opens with default styling.
            AppWindow.SetIcon(AppInfo.AssetPath("app.ico"));
            int pref = 2;  // DWMWCP_ROUND
            DwmSetWindowAttribute(hwnd, 33, ref pref, sizeof(int));
        }
        catch { }

        LogoImg.Source = Ui.Img("logo-sembol.png");
        FooterText.Text = $"Sürüm {AppInfo.Version}  ·  © {DateTime.Now.Year} OBDAVEL Elektronik";

        // Only the exact value "canli" selects live mode; any other value, including null, shows
        // demo mode.
        bool live = AppSettings.Mode == "canli";
        ModeText.Text = live ? "CANLI SİSTEM" : "DEMO MODU";

        foreach (var f in new[] { "Canlı izleme", "Uzaktan kontrol", "Raporlama" })
            Features.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(999), Padding = new Thickness(12, 5, 12, 6),
                Background = Ui.B("#1FFFFFFF"), BorderBrush = Ui.B("#40FFFFFF"), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = f, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.B("#FFFFFF") }
            });

        AddStep("Ayarlar ve oturum bilgisi");
        AddStep("Tesis görselleri");
        AddStep(live ? "Sunucuya bağlanılıyor · " + SafeHost() : "Demo verisi hazırlanıyor");
        AddStep("SCADA ekranı hazırlanıyor");

        BuildScene();

        anim = DispatcherQueue.CreateTimer();
        anim.Interval = TimeSpan.FromMilliseconds(16);
        anim.Tick += (_, _) =>
        {
            // Each tick closes 10% of the remaining gap: with shown 0 and target 14 it goes 1.4,
            // 2.66, and so on. The snap within 0.2 makes it land exactly on the target instead of
            // approaching it forever.
            shown += (target - shown) * 0.10;
            if (Math.Abs(target - shown) < 0.2) shown = target;
            Bar.Value = shown;
            PctText.Text = "%" + Math.Round(shown);
            SetWater(shown);
        };
        anim.Start();

        var fade = new Storyboard();
        var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(450)) };
        Storyboard.SetTarget(fadeIn, Root); Storyboard.SetTargetProperty(fadeIn, "Opacity");
        fade.Children.Add(fadeIn);
        // Root starts at opacity 0 in XAML, and the fade is started on Loaded so it runs once the
        // visual tree exists.
        Root.Loaded += (_, _) => fade.Begin();
    }

    static string SafeHost()
    {
        // Any failure to parse ServerUrl, such as null, a relative path or malformed text, falls
        // back to the literal "sunucu".
        try { return new Uri(AppSettings.ServerUrl).Host; } catch { return "sunucu"; }
    }

    void AddStep(string text)
    {
        // Each row has an auto-width icon cell and a star-width text cell; every row starts in the
        // waiting state.
        var s = new Step { Icon = new Grid { Width = 24, Height = 24 }, Text = Ui.Text(text, 14, null, "#94A3B8") };
        var g = new Grid { ColumnSpacing = 12 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(s.Icon);
        s.Text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(s.Text, 1);
        g.Children.Add(s.Text);
        Steps.Children.Add(g);
        steps.Add(s);
        SetStep(steps.Count - 1, "wait");
    }

    void SetStep(int i, string state)
    {
        // The icon is cleared before redrawing, so repeated calls never stack icons. Any state
        // other than "run" or "done" draws the waiting circle, and an index outside the steps list
        // throws.
        var s = steps[i]; s.Icon.Children.Clear();
        switch (state)
        {
            case "run":
                s.Icon.Children.Add(new ProgressRing { Width = 20, Height = 20, IsActive = true, Foreground = Ui.B("#0891B2") });
                s.Text.Foreground = Ui.B("#0C1929"); s.Text.FontWeight = FontWeights.SemiBold; break;
            case "done":
                s.Icon.Children.Add(new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Ui.B("#059669"),
                    Child = Ui.Icon("\uE73E", 11, "#FFFFFF")
                });
                s.Text.Foreground = Ui.B("#334155"); s.Text.FontWeight = FontWeights.Normal; break;
            default:
                s.Icon.Children.Add(new Ellipse { Width = 20, Height = 20, Stroke = Ui.B("#CBD5E1"), StrokeThickness = 2 });
                s.Text.Foreground = Ui.B("#94A3B8"); s.Text.FontWeight = FontWeights.Normal; break;
        }
    }

    // boru+pompa ekseni
    void BuildScene()
    {
        // All scene coordinates are in units of the 400×290 Scene canvas.
        double yAxis = 157.76;
        gy1 = 78.8; gy2 = 206;             // su altı çizgileri
        const double pW = 98.13333333333334, pH = 90.66666666666667;
        AddShadow(10 + pW / 2, yAxis + pH * 0.45, pW * 0.5, 7);          // pompa gölgesi
        AddShadow(270, 256, 91.2, 12);                                   // tank gölgesi
        const double pipeEndX = 180.4;
        // The pipe runs from 6 units inside the pump's right edge to the tank: 180.4 − (10 + 98.13
        // − 6) ≈ 78.27 wide, centred on yAxis because its top is yAxis − 8 and its height is 16.
        Place(new Image { Source = Ui.Img("boru.png"), Width = pipeEndX - (10 + pW - 6), Height = 16, Stretch = Stretch.Fill }, 10 + pW - 6, yAxis - 8);
        // akış: palette cyan üzerine — beyaz kesik-çizgi ileri kayar
        var flowPath = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = new Microsoft.UI.Xaml.Media.PathGeometry
            {
                Figures = new Microsoft.UI.Xaml.Media.PathFigureCollection
                {
                    new Microsoft.UI.Xaml.Media.PathFigure
                    {
                        StartPoint = new Windows.Foundation.Point(10 + pW - 4, yAxis),
                        Segments = new Microsoft.UI.Xaml.Media.PathSegmentCollection
                        {
                            new Microsoft.UI.Xaml.Media.LineSegment { Point = new Windows.Foundation.Point(pipeEndX, yAxis) }
                        }
                    }
                }
            },
            Stroke = Ui.B("#A5F3FC"), StrokeThickness = 3,
            StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 10 / 3.0, 4.0 }, StrokeDashCap = Microsoft.UI.Xaml.Media.PenLineCap.Round
        };
        Scene.Children.Add(flowPath);
        flowSb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        // Each cycle shifts the offset by exactly one dash period (10/3 + 4 ≈ 7.33), so the loop
        // repeats with no visible jump. StrokeDashOffset is a dependent animation, and WinUI only
        // plays those when EnableDependentAnimation is true.
        var dash = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 0, To = -(10 / 3.0 + 4.0),
            Duration = new Duration(TimeSpan.FromSeconds(0.8)),
            RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
            EnableDependentAnimation = true
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(dash, flowPath);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(dash, "StrokeDashOffset");
        flowSb.Children.Add(dash);
        flowSb.Begin();
        // The pump is added after the flow path so that it draws over the start of the path.
        Place(new Image { Source = Ui.Img("pompa.png"), Width = pW, Height = pH, Stretch = Stretch.Fill }, 10, yAxis - 0.571 * pH);
        const double tankX = 210, tankWi = 120;
        var bg = new Rectangle { Width = tankWi, Height = gy2 - gy1, Fill = Ui.B("#9DB7CC") };   // açık mavi boş kısım
        Place(bg, tankX, gy1);
        water = new Rectangle { Width = tankWi, Height = 0, Fill = Ui.Gradient(0, 0, 1, 0, (0.0, "#0B4F8A"), (0.22, "#1D8FE0"), (0.5, "#3FB8FF"), (0.78, "#1D8FE0"), (1.0, "#0B4F8A")) };
        // Water starts at zero height at the bottom line gy2; SetWater grows it upward.
        Place(water, tankX, gy2);
        // su yüzeyi ince parlak çizgi
        waterHi = new Rectangle { Width = tankWi, Height = 3, Fill = Ui.B("#BDF3FF", 0.8) };
        Place(waterHi, tankX, gy2);
        // hafif tank — su/glow arkada, tank.png üstte
        Place(new Image { Source = Ui.Img("tank.png"), Width = 240, Height = 240, Stretch = Stretch.Fill }, 150, 20);
    }

    void SetWater(double pct)
    {
        // Returns early if the scene shapes do not exist yet.
        if (water == null || waterHi == null) return;
        // The fill rises 4 units less than the full column. At 50%, top = 206 − 0.5 × 123.2 =
        // 144.4 and the height is 61.6; at 100%, top is 82.8.
        double top = gy2 - (pct / 100) * (gy2 - gy1 - 4);
        Canvas.SetTop(water, top); water.Height = Math.Max(0, gy2 - top);
        Canvas.SetTop(waterHi, top - 1);
        // The label switches to "full" once shown reaches 99.5.
        LevelText.Text = pct >= 99.5 ? "Depo dolu · sistem hazır" : $"Depo dolduruluyor · %{Math.Round(pct)}";
    }

    public async Task RunAsync(Action done)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Any exception is logged, followed by an 800 ms pause. Execution then continues to the
        // minimum-duration wait and the callback, leaving any unfinished step in its current
        // state.
        try
        {
            SetStep(0, "run"); target = 14; await Task.Delay(380); SetStep(0, "done");
            SetStep(1, "run"); target = 34;
            // The return values are discarded; these calls only preload the images.
            foreach (var f in new[] { "tank.png", "tank-gri.png", "pompa.png", "pompa-gri.png", "debimetre.png", "debimetre-gri.png",
                                      "vana.png", "sebeke.png", "klor-pompa.png", "boru.png", "dirsek.png", "te.png", "hac.png", "flans.png", "logo.png" })
                Ui.Img(f);
            await Task.Delay(420); SetStep(1, "done");
            SetStep(2, "run"); target = 50;
            // InitAsync is started without awaiting so that the loop below can keep the bar
            // moving.
            var initTask = App.Hub.InitAsync(null);
            // Each 120 ms adds 1.1, capped at 84: from 50 it takes 31 loops (about 3.7 s) to reach
            // the cap.
            while (!initTask.IsCompleted) { target = Math.Min(84, target + 1.1); await Task.Delay(120); }
            // Awaiting the completed task rethrows its fault into the catch below.
            await initTask;
            // Replaces the step label with the outcome; any state not listed, including demo,
            // shows the ready-demo text.
            steps[2].Text.Text = App.Hub.State switch
            {
                HubState.Live => "Sunucuya bağlanıldı · " + (App.Hub.User?.Display ?? SafeHost()),
                HubState.Offline => "Sunucuya ulaşılamadı — son durum gösterilecek",
                HubState.LoggedOut => "Canlı sistem için giriş gerekiyor",
                _ => "Demo verisi hazır"
            };
            SetStep(2, "done");
            target = 88; SetStep(3, "run"); await Task.Delay(420);
            // Dokümantasyon için: --goruntu-acilis=PATH — açılıştaki ekran görüntülenip dosyaya yazılır
            var shot = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--goruntu-acilis=", StringComparison.OrdinalIgnoreCase));
            // The slice drops the 17-character "--goruntu-acilis=" prefix, leaving the output
            // path.
            if (shot != null) await Ui.SaveSnapshotAsync(Root, shot[17..]);
            target = 100; await Task.Delay(520);
            SetStep(3, "done");
        }
        catch (Exception ex) { Log.Write("Açılış hatası: " + ex); await Task.Delay(800); }
        // Example: if the steps took 2100 ms, the window waits another 900 ms; if they took 3000
        // ms or more, there is no wait.
        int remain = 3000 - (int)sw.ElapsedMilliseconds;
        if (remain > 0) await Task.Delay(remain);
        // Both animations are stopped before the callback so they no longer tick on a window that
        // is being closed.
        anim.Stop(); flowSb?.Stop();
        done();
    }

    /// <summary>
    /// Places an element at an absolute canvas position; the order of additions sets the drawing
    /// order.
    /// </summary>
    void Place(UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); Scene.Children.Add(e); }

    /// <summary>
    /// Draws a soft shadow centred at (cx, cy) with radii rx and ry, fading from semi-transparent
    /// black at the centre to fully transparent at the edge.
    /// </summary>
    Ellipse AddShadow(double cx, double cy, double rx, double ry)
    {
        var rad = new RadialGradientBrush();
        rad.GradientStops.Add(new GradientStop { Offset = 0, Color = Ui.C("#73000000") });
        rad.GradientStops.Add(new GradientStop { Offset = 1, Color = Ui.C("#00000000") });
        var e = new Ellipse { Width = rx * 2, Height = ry * 2, Fill = rad };
        Place(e, cx - rx, cy - ry);
        return e;
    }
}
