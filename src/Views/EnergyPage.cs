/*
 * Shows one well's electricity analyzer readings and refreshes them on a dispatcher timer. Build
 * lays out the fixed controls once per navigation. LoadAsync then fetches a device snapshot, and
 * Render redraws the banner, the three header values, the gauges, the findings and the table from
 * it. Build must run first, because Render writes straight into the banner fields and the cells
 * list that Build fills. A failed fetch leaves the snapshot and the screen as they were and only
 * opens the warning bar. The gauge, findings and table hosts are kept across calls; their children
 * are cleared and rebuilt on every render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdavel.Scada.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;

namespace Obdavel.Scada.Views
{
    /// <summary>
    /// Enerji ekranı — kuyuda bir enerji (elektrik) analizörü varsa burada gösterilir.
    /// Analizör okumasını pano halinde gösterir: anlık güç, toplam
    /// tüketim, gerilim/akım/güç / frekans / güç faktörü değerleri, faz fazı tablo ve
    /// otomatik sistem yorumu.
    /// </summary>
    public sealed partial class EnergyPage : Page
    {
        /// <summary>
        /// Culture passed to every number format in N, so all values on the page share one set of
        /// separators.
        /// </summary>
        private static readonly System.Globalization.CultureInfo TR = Fmt.TR;

        /// <summary>
        /// Default reference, kept when the navigation parameter is not a DeviceRef.
        /// </summary>
        private DeviceRef r = new DeviceRef(null, 0, "enerji", true);
        /// <summary>
        /// Assigned only after a successful fetch, so it still holds the last good reading when a
        /// later fetch fails.
        /// </summary>
        private DeviceSnapshot? snap;
        private DispatcherQueueTimer? timer;
        /// <summary>
        /// Guard against overlapping fetches: a tick that fires while a fetch is still pending is
        /// dropped, not queued.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Key of the last device bar shown, as device name and demo flag. It starts empty so the
        /// first successful load always shows the bar.
        /// </summary>
        private string barKey = "";
        /// <summary>
        /// Error bar placed at the top of Body. Every successful load closes it.
        /// </summary>
        private readonly InfoBar flash = new() { IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Warning };
        /// <summary>
        /// The three header value blocks in Build's order: instant power, total consumption, last
        /// measurement. Render writes them by index 0 to 2.
        /// </summary>
        private readonly List<TextBlock> cells = new();
        /// <summary>
        /// The hosts and the footer are created once and re-added to Body on each Build. Only their
        /// children or text change on a render.
        /// </summary>
        private readonly Grid gaugeHost = new();
        private readonly StackPanel findingsHost = new() { Spacing = 8 };
        private readonly StackPanel tableHost = new();
        private readonly TextBlock footer = Ui.Text("", 12.5, null, "#5A6B7D");

        /// <summary>
        /// Assigned in Build. Render reads them without null checks, so it must never run before
        /// Build.
        /// </summary>
        private Border banner = null!;
        private Border bannerIcon = null!;
        private FontIcon bannerGlyph = null!;
        private TextBlock bannerTitle = null!;
        private TextBlock bannerDetail = null!;

        public EnergyPage() { InitializeComponent(); }

        /// <summary>
        /// Every navigation rebuilds the layout and starts a new timer. The interval is 2 s in demo
        /// mode or for a demo slot. Otherwise it is PollSeconds with a floor of 4: a setting of 1
        /// gives 4 s and a setting of 10 gives 10 s.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            r = e.Parameter as DeviceRef ?? r;
            Build();
            timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(App.Hub.IsDemoMode || r.DemoSlot ? 2 : Math.Max(4, AppSettings.PollSeconds));
            // The task is discarded on purpose. LoadAsync catches its own exceptions and resets
            // the guard in finally.
            timer.Tick += (_, _) => _ = LoadAsync();
            timer.Start();
            // Loads once immediately, so data appears before the first tick.
            _ = LoadAsync();
        }

        /// <summary>
        /// Polling stops when the page is left and resumes only through a new navigation.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            timer?.Stop();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            // Timer ticks and the await continuation both run on the page's dispatcher, so a plain
            // bool is enough as the guard.
            if (loading) return;
            loading = true;
            try
            {
                // The fetch always uses section "kuyu", whatever section r carries. The device bar
                // below is given "enerji" instead.
                snap = await App.Hub.GetDeviceAsync(r with { Bolum = "kuyu" });
                var key = snap.Device.Name + "|" + snap.IsDemo;
                // ShowDeviceBar is called only when the device name or the demo flag changes, not
                // on every tick.
                if (key != barKey)
                {
                    barKey = key;
                    App.MainWin?.ShowDeviceBar(snap.Device, r with { Bolum = "enerji" }, snap.IsDemo);
                }
                flash.IsOpen = false;
                Render();
            }
            catch (Exception ex)
            {
                // On failure, snap and the rendered controls stay untouched. The message tells the
                // operator that the last values remain on screen.
                flash.Title = "Veri alınamadı";
                flash.Message = ex.Message + " — son değerler gösteriliyor.";
                flash.IsOpen = true;
            }
            finally { loading = false; }
        }

        /// <summary>
        /// A null value becomes an em dash. Otherwise the value is formatted with group separators
        /// and d decimals in culture TR; with d = 0, 12.6 becomes "13".
        /// </summary>
        private static string N(double? v, int d = 1) => v is double x ? x.ToString("N" + d, TR) : "—";

        /// <summary>
        /// Clears Body and stacks, in this order: error bar, banner, gauge host, findings card,
        /// table card. Render relies on the fields assigned here.
        /// </summary>
        private void Build()
        {
            Body.Children.Clear();
            Body.Children.Add(flash);

            // The glyph, icon disc, title and detail are stored in fields so Render can restyle
            // them for each tone.
            bannerGlyph = Ui.Icon("\uE945", 22, "#FFFFFF");
            bannerIcon = new Border { Width = 54, Height = 54, CornerRadius = new CornerRadius(27), Background = Ui.B("#94A3B8"), Child = bannerGlyph };
            bannerTitle = Ui.Text("—", 26, FontWeights.Black, "#0C1929", 40);
            bannerDetail = Ui.Text("", 14, FontWeights.SemiBold, "#5A6B7D");
            // Long detail text is cut with an ellipsis, so it cannot push the header values out of
            // the banner.
            bannerDetail.TextTrimming = TextTrimming.CharacterEllipsis;
            var bannerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            bannerText.Children.Add(bannerTitle);
            bannerText.Children.Add(bannerDetail);

            // Anlık etiketler — yalnızca dikey "| " ayraçlarıyla birbirinden ayrılır.
            var tags = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 22 };
            // Build runs again on every navigation. Without this clear, the list would keep the
            // old detached blocks at indices 0 to 2, and Render would write into them.
            cells.Clear();
            int tagCount = 0;
            foreach (var lbl in new[] { "ANLIK GÜÇ", "TOPLAM TÜKETİM", "SON ÖLÇÜM" })
            {
                // A separator goes before every label except the first, so three labels get two
                // separators.
                if (tagCount > 0) tags.Children.Add(new Border { Width = 1, Height = 38, Background = Ui.B("#D5DEE8"), VerticalAlignment = VerticalAlignment.Center });
                var col = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                col.Children.Add(Ui.Text(lbl, 10.5, FontWeights.Bold, "#5A6B7D", 60));
                var value = Ui.Text("—", 18, FontWeights.Bold);
                col.Children.Add(value);
                cells.Add(value);
                tags.Children.Add(col);
                tagCount++;
            }

            // Icon and header values take Auto width and the text column takes the rest. Only the
            // middle column shrinks when space is short.
            var inner = new Grid { ColumnSpacing = 16 };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.Children.Add(bannerIcon);
            Grid.SetColumn(bannerText, 1);
            inner.Children.Add(bannerText);
            Grid.SetColumn(tags, 2);
            inner.Children.Add(tags);

            // Background and border brush are left unset here; Render supplies them from the tone.
            banner = new Border { Child = inner, Padding = new Thickness(16, 12, 24, 12), CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1.5) };
            Body.Children.Add(banner);

            Body.Children.Add(gaugeHost);

            // Yorum
            var yorumInner = new StackPanel { Spacing = 10 };
            var yorumHead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            yorumHead.Children.Add(Ui.SectionTitle("\uE9D9", "Sistem yorumu"));
            yorumInner.Children.Add(yorumHead);
            var hint = Ui.Text("Ölçümler otomatik değerlendirilir; yeşil normal, sarı dikkat, kırmızı müdahale gerektirir.", 12.5, null, "#5A6B7D");
            // The negative top margin pulls the hint up under the section title.
            hint.Margin = new Thickness(0, -6, 0, 2);
            yorumInner.Children.Add(hint);
            yorumInner.Children.Add(findingsHost);
            Body.Children.Add(Ui.Card(yorumInner));

            // Tablo
            var tableInner = new StackPanel { Spacing = 10 };
            tableInner.Children.Add(Ui.SectionTitle("\uE8FD", "Faz faz ölçümler"));
            tableInner.Children.Add(tableHost);
            // Footer styling is set here because footer is a shared field; Render only changes its
            // text.
            footer.TextWrapping = TextWrapping.Wrap;
            footer.Margin = new Thickness(0, 6, 0, 0);
            tableInner.Children.Add(footer);
            Body.Children.Add(Ui.Card(tableInner));
        }

        private void Render()
        {
            // Returns early while no snapshot has loaded yet.
            if (snap is null) return;
            var m = snap.Energy;
            var online = snap.IsDemo || snap.Live.WellOnline;
            // Findings are sorted by EnergyAnalysis.Rank of their tone, highest first. The
            // findings list and the banner both use this order.
            var findings = EnergyAnalysis.Analyze(m)
                .OrderByDescending(x => EnergyAnalysis.Rank(x.Tone))
                .ToList();
            var (tone, title, detail) = EnergyAnalysis.Overall(m, findings);
            // Demo data always counts as online. The offline override applies only when a meter
            // reading exists; with no reading, the result of Overall stays.
            if (!online && m is not null)
            {
                tone = "off";
                title = "ÇEVRİMDIŞI";
                detail = "Cihazdan veri gelmiyor — değerler son alınan ölçümdür.";
            }

            // Fields are: gradient start, gradient end, border, icon disc, title colour, glyph.
            // Any tone other than ok, warn or bad, including "off", gets the grey set.
            var (bg, bg2, border, color, solid, glyph) = tone switch
            {
                "ok" => ("#DCFCE7", "#FFFFFF", "#86EFAC", "#059669", "#047857", "\uE73E"),
                "warn" => ("#FEF3C7", "#FFFFFF", "#FCD34D", "#D97706", "#B45309", "\uE7BA"),
                "bad" => ("#FEE2E2", "#FFFFFF", "#FCA5A5", "#DC2626", "#B91C1C", "\uE7BA"),
                _ => ("#E8EDF3", "#F8FAFC", "#CBD5E1", "#94A3B8", "#475569", "\uE701"),
            };
            // Horizontal gradient that reaches its second colour at 75% of the width.
            banner.Background = Ui.Gradient(0, 0, 1, 0, (0, bg), (0.75, bg2));
            banner.BorderBrush = Ui.B(border);
            bannerIcon.Background = Ui.B(color);
            bannerGlyph.Glyph = glyph;
            bannerTitle.Text = title;
            bannerTitle.Foreground = Ui.B(solid);
            bannerDetail.Text = detail;

            // Power and consumption are rounded to whole units. A missing value shows a dash.
            cells[0].Text = m?.Kw is double kw ? N(kw, 0) + " kW" : "—";
            cells[1].Text = m?.Kwh is double kwh ? N(kwh, 0) + " kWh" : "—";
            // Demo mode shows a fixed label. Otherwise AgeSec below 60 shows "az önce", so 45
            // gives "az önce" and 300 gives Fmt.Sure(300) followed by "önce". A null age shows a
            // dash.
            cells[2].Text = snap.IsDemo ? "Demo · canlı" : (m?.AgeSec is int age ? age < 60 ? "az önce" : $"{Fmt.Sure(age)} önce" : "—");

            RenderGauges(m, online);
            RenderFindings(findings);
            RenderTable(m);

            // With no meter, the footer says no analyzer data exists. Otherwise it names the
            // instrument, adds the current transformer ratio only when Ct has a value, and shows
            // At, using a dash when At is empty.
            footer.Text = m is null
                ? "Bu kuyu için enerji analizörü verisi yok."
                : $"Ölçüm cihazı: enerji analizörü (Tense TPM-04SH-DL)" +
                  (m.Ct is int ct ? $" · akım trafosu oranı {ct}" : "") +
                  $" · son ölçüm {(m.At == "" ? "—" : m.At)}";
        }

        /// <summary>
        /// Card layout shared by the four gauges: an icon tile with an uppercased title, then the
        /// body, then help text that wraps and is never trimmed.
        /// </summary>
        private static Border GaugeCard(string glyph, string color, string title, UIElement body, string help)
        {
            var inner = new StackPanel { Spacing = 10 };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            head.Children.Add(new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(10), Background = Ui.B(color, 0.12), Child = Ui.Icon(glyph, 14, color) });
            var headTitle = Ui.Text(Fmt.Upper(title), 11.5, FontWeights.Bold, "#5A6B7D", 50);
            headTitle.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(headTitle);
            inner.Children.Add(head);
            inner.Children.Add(body);
            var helpText = Ui.Text(help, 12, null, "#5A6B7D");
            helpText.TextWrapping = TextWrapping.Wrap;
            helpText.TextTrimming = TextTrimming.None;
            inner.Children.Add(helpText);
            return Ui.Card(inner, 16);
        }

        /// <summary>
        /// Large value with a smaller unit beside it. The unit is bottom-aligned and lifted 6 px so
        /// it lines up near the value's baseline.
        /// </summary>
        private static StackPanel BigValue(string value, string unit, string color = "#0C1929")
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Ui.Text(value, 34, FontWeights.Bold, color));
            var unitText = Ui.Text(unit, 16, FontWeights.SemiBold, "#5A6B7D");
            unitText.VerticalAlignment = VerticalAlignment.Bottom;
            unitText.Margin = new Thickness(6, 0, 0, 6);
            row.Children.Add(unitText);
            return row;
        }

        /// <summary>
        /// Maps the 190 to 270 V range onto 300 px as X(v) = (clamp(v) − 190) / 80 × 300. So 230 V
        /// falls at 150 px, 207 V at 63.75 px and 253 V at 236.25 px, which makes the green band
        /// 172.5 px wide. A voltage outside the range is pinned to an edge: 180 V maps to 0.
        /// </summary>
        private static Grid VoltageBar(EnergyMeter m)
        {
            const double w = 300;
            double X(double v) => (Math.Clamp(v, 190, 270) - 190) / 80 * w;
            var canvas = new Canvas { Width = w, Height = 46 };
            var bar = new Rectangle { Width = w, Height = 10, RadiusX = 5, RadiusY = 5, Fill = Ui.B("#FEE2E2") };
            Canvas.SetTop(bar, 14);
            canvas.Children.Add(bar);
            var band = new Rectangle { Width = X(EnergyAnalysis.VHigh) - X(EnergyAnalysis.VLow), Height = 10, Fill = Ui.B("#BBF7D0") };
            Canvas.SetLeft(band, X(EnergyAnalysis.VLow));
            Canvas.SetTop(band, 14);
            canvas.Children.Add(band);
            // The recorded min–max strip is drawn only when both extremes exist. Its width is at
            // least 2 px, so it stays visible when min equals max.
            if (EnergyAnalysis.Min(m.VMin) is double mn && EnergyAnalysis.Max(m.VMax) is double mx)
            {
                var range = new Rectangle { Width = Math.Max(2, X(mx) - X(mn)), Height = 4, Fill = Ui.B("#64748B"), Opacity = 0.45 };
                Canvas.SetLeft(range, X(mn));
                Canvas.SetTop(range, 17);
                canvas.Children.Add(range);
            }
            var fazRenk = new[] { "#8B5A2B", "#1F2937", "#6B7280" };
            for (int i = 0; i < 3; i++)
            {
                // A phase without a reading gets no dot. Each dot is shifted left by half its 14
                // px width so it is centred on its voltage.
                if (m.V[i] is not double v) continue;
                var dot = new Ellipse { Width = 14, Height = 14, Fill = Ui.B(fazRenk[i]), Stroke = Ui.B("#FFFFFF"), StrokeThickness = 2 };
                Canvas.SetLeft(dot, X(v) - 7);
                Canvas.SetTop(dot, 12);
                canvas.Children.Add(dot);
            }
            foreach (var mark in new[] { (EnergyAnalysis.VLow, "207"), (230.0, "230"), (EnergyAnalysis.VHigh, "253") })
            {
                var t = Ui.Text(mark.Item2, 10.5, null, "#5A6B7D");
                t.Width = 30;
                t.TextAlignment = TextAlignment.Center;
                // Each 30 px label is shifted left by 15 so it is centred under its tick value.
                Canvas.SetLeft(t, X(mark.Item1) - 15);
                Canvas.SetTop(t, 28);
                canvas.Children.Add(t);
            }
            var host = new Grid();
            // The Viewbox scales the fixed 300 × 46 canvas uniformly, with height capped at 52, so
            // the marks keep their positions.
            host.Children.Add(new Viewbox { Child = canvas, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, HorizontalAlignment = HorizontalAlignment.Left, MaxHeight = 52 });
            return host;
        }

        private static StackPanel CurrentBars(EnergyMeter m)
        {
            var box = new StackPanel { Spacing = 6 };
            // The scale is 1.15 × the highest phase current, and never below 1. For currents 40,
            // 42 and 46 A the scale is 52.9, so the L3 bar fills about 87%. With no currents at
            // all the scale is 1.15.
            double maks = Math.Max(1, (EnergyAnalysis.Max(m.I) ?? 1) * 1.15);
            var fazRenk = new[] { "#8B5A2B", "#1F2937", "#6B7280" };
            for (int i = 0; i < 3; i++)
            {
                // A missing phase current is drawn and labelled as zero, not as a dash.
                var a = m.I[i] ?? 0;
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
                row.Children.Add(Ui.Text($"L{i + 1}", 12, FontWeights.Bold, fazRenk[i]));
                var track = new Grid { Height = 10, VerticalAlignment = VerticalAlignment.Center };
                // The fill and the remainder are star weights a and scale − a. Both are floored at
                // 0.001 so that a zero current still gives valid column widths.
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, a), GridUnitType.Star) });
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, maks - a), GridUnitType.Star) });
                track.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = Ui.B("#E8EEF4") });
                // The grey track spans both columns. The coloured fill stays in column 0, so its
                // width is the current's share of the scale.
                Grid.SetColumnSpan((FrameworkElement)track.Children[0], 2);
                var fill = new Border { CornerRadius = new CornerRadius(5), Background = Ui.B(fazRenk[i]) };
                track.Children.Add(fill);
                Grid.SetColumn(track, 1);
                row.Children.Add(track);
                var deger = Ui.Text(N(a) + " A", 12.5, FontWeights.SemiBold);
                deger.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(deger, 2);
                row.Children.Add(deger);
                box.Children.Add(row);
            }
            return box;
        }

        /// <summary>
        /// With no meter, a single placeholder card replaces the four gauges. Offline readings are
        /// still drawn, but the main values are greyed.
        /// </summary>
        private void RenderGauges(EnergyMeter? m, bool online)
        {
            gaugeHost.Children.Clear();
            if (m is null)
            {
                var empty = new StackPanel { Spacing = 8 };
                empty.Children.Add(Ui.Icon("\uE945", 26, "#5A6B7D"));
                empty.Children.Add(Ui.Text("Bu kuyu için enerji analizörü verisi yok", 17, FontWeights.Bold));
                empty.Children.Add(Ui.Text("Cihaz analizör ölçümü gönderdiğinde değerler burada görünür.", 13, null, "#5A6B7D"));
                gaugeHost.Children.Add(Ui.Card(empty, 20));
                return;
            }
            var dim = !online;
            var pri = dim ? "#94A3B8" : "#0C1929";

            var voltBody = new StackPanel { Spacing = 6 };
            voltBody.Children.Add(BigValue(N(m.VPhase), "V", pri));
            // Line voltage is shown with no decimals and frequency with two.
            voltBody.Children.Add(Ui.Text("Fazlar arası (hat) " + N(m.VLine, 0) + " V · " + N(m.HzAvg, 2) + " Hz", 12.5, FontWeights.SemiBold, "#5A6B7D"));
            voltBody.Children.Add(VoltageBar(m));
            var voltCard = GaugeCard("\uE945", "#059669", "Şebeke gerilimi", voltBody, "Yeşil bölge (207–253 V) normaldir. Noktalar L1 · L2 · L3 fazlarıdır; gri çizgi kaydedilen en düşük–en yüksek aralık.");

            var ampBody = new StackPanel { Spacing = 8 };
            ampBody.Children.Add(BigValue(N(m.IAvg), "A", pri));
            ampBody.Children.Add(CurrentBars(m));
            var ampCard = GaugeCard("\uE9E9", "#2563EB", "Motor akımı (ortalama)", ampBody, m.Running ? "Pompa motorunun çektiği akım. Üç çubuğun birbirine yakın olması iyidir." : "Pompa çalışmıyor; motor akım çekmiyor.");

            var kwBody = new StackPanel { Spacing = 6 };
            kwBody.Children.Add(BigValue(N(m.Kw, 0), "kW", pri));
            // Index 3 of the S and Q arrays is read as the total, as in the table's last column.
            kwBody.Children.Add(Ui.Text($"Şebekeden çekilen {N(m.S[3], 0)} kVA · reaktif {N(m.Q[3], 0)} kvar", 12.5, FontWeights.SemiBold, "#5A6B7D"));
            kwBody.Children.Add(Ui.Text("Toplam tüketim " + N(m.Kwh, 0) + " kWh", 14, FontWeights.Bold, "#0E7490"));
            var kwCard = GaugeCard("\uE7E8", "#D97706", "Anlık güç", kwBody, "Pompanın şu an harcadığı elektrik gücü (kW). Tüketim, sayaçtaki toplam enerjidir.");

            var pfToplam = m.PfTot;
            // Take(3) limits the sign check to the per-phase entries and leaves out the total at
            // index 3.
            var anyNeg = m.Pf.Take(3).Any(x => x is < 0);
            var ring = new RingGauge("güç faktörü (cos φ)", "#059669", 104);
            // The ring fills to PfTot only while the pump runs and PfTot is positive; otherwise it
            // stays empty.
            ring.SetRatio(m.Running && pfToplam is > 0 ? pfToplam.Value : 0);
            ring.ValueText.Text = m.Running ? N(pfToplam, 2) : "—";
            ring.ValueText.Foreground = Ui.B(pri);
            // The colour is grey when the pump is stopped or the data is offline. Any negative
            // phase value gives red. Otherwise 0.95 and above is green, 0.90 up to 0.95 is amber,
            // and anything lower is red; 0.93 gives amber. A null PfTot while running also falls
            // through to red.
            var ringColor = !m.Running || dim ? "#94A3B8"
                : anyNeg ? "#DC2626"
                : pfToplam is >= 0.95 ? "#059669" : pfToplam is >= 0.90 ? "#D97706" : "#DC2626";
            ring.SetColor(ringColor);
            var verimCard = GaugeCard("\uE9D2", "#7C3AED", "Verim (güç faktörü)", ring,
                anyNeg ? "Bazı fazlarda eksi görünüyor: ölçüm bağlantısı kontrol edilmeli." : "1'e ne kadar yakınsa elektrik o kadar verimli kullanılır. 0,90 altı reaktif ceza riskidir.");

            gaugeHost.Children.Add(Forms.Row(4, voltCard, ampCard, kwCard, verimCard));
        }

        /// <summary>
        /// One coloured box per finding, in the list's order. Tones other than bad, warn or info,
        /// including "ok", get the green style.
        /// </summary>
        private void RenderFindings(List<EnergyFinding> findings)
        {
            findingsHost.Children.Clear();
            foreach (var f in findings)
            {
                var (bg, border, solid, iconGlyph) = f.Tone switch
                {
                    "bad" => ("#FEF2F2", "#FECACA", "#DC2626", "\uE7BA"),
                    "warn" => ("#FFFBEB", "#FDE68A", "#D97706", "\uE7BA"),
                    "info" => ("#F0F9FF", "#BAE6FD", "#0891B2", "\uE946"),
                    _ => ("#F0FDF4", "#BBF7D0", "#059669", "\uE73E"),
                };
                var row = new Grid { ColumnSpacing = 14 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var icon = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = Ui.B(solid), VerticalAlignment = VerticalAlignment.Top, Child = Ui.Icon(iconGlyph, 14, "#FFFFFF") };
                var text = new StackPanel { Spacing = 3 };
                text.Children.Add(Ui.Text(f.Title, 15, FontWeights.Bold));
                var body = Ui.Text(f.Text, 13.5, null, "#334155");
                body.TextWrapping = TextWrapping.Wrap;
                body.TextTrimming = TextTrimming.None;
                text.Children.Add(body);
                // The "Ne yapmalı" advice line appears only when Advice is not empty.
                if (f.Advice != "")
                {
                    var adviceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 2, 0, 0) };
                    adviceRow.Children.Add(Ui.Icon("\uE8FB", 12, "#0E7490"));
                    var adviceText = Ui.Text("Ne yapmalı: " + f.Advice, 13, FontWeights.SemiBold, "#0E7490");
                    adviceText.TextWrapping = TextWrapping.Wrap;
                    adviceText.TextTrimming = TextTrimming.None;
                    adviceRow.Children.Add(adviceText);
                    text.Children.Add(adviceRow);
                }
                row.Children.Add(icon);
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                findingsHost.Children.Add(new Border { Child = row, Padding = new Thickness(14, 12, 16, 12), CornerRadius = new CornerRadius(14), Background = Ui.B(bg), BorderBrush = Ui.B(border), BorderThickness = new Thickness(1) });
            }
        }

        private void RenderTable(EnergyMeter? m)
        {
            tableHost.Children.Clear();
            if (m is null) return;
            // Each row carries a label, a hint, three per-phase strings and the text for the total
            // or average column. The neutral current and unbalance rows have only a total, so
            // their phase cells stay empty.
            var satirlar = new List<(string Etiket, string Ipucu, string[] Her, string Ort)>
            {
                ("Faz gerilimi (V)", "Faz ile nötr arası", Tri(m.V), N(m.VPhase)),
                ("Hat gerilimi (V)", "İki faz arası (L1-L2, L2-L3, L3-L1)", Tri(m.Vll), N(m.VLine)),
                ("Gerilim en düşük / en yüksek (V)", "Kaydedilen sınır değerler", Enumerable.Range(0, 3).Select(i => N(m.VMin[i]) + " / " + N(m.VMax[i])).ToArray(), ""),
                ("Akım (A)", "Motorun çektiği akım", Tri(m.I), N(m.ITot, 1) + " top."),
                ("En yüksek akım (A)", "Kalkışta görülen tepe değer", Tri(m.IMax, 0), ""),
                ("Talep akımı (A)", "Son dönem ortalaması", Tri(m.IDmd), ""),
                ("Frekans (Hz)", "Şebeke frekansı, 50 Hz olmalı", Tri(m.Hz, 2), N(m.HzAvg, 2)),
                ("Güç faktörü", "1'e yakın olması iyidir", Tri(m.Pf, 3), N(m.Pf[3], 3)),
                ("cos φ", "Gerilim ile akım arasındaki açı", Tri(m.Cos, 3), ""),
                ("Aktif güç (kW)", "İş yapan gerçek güç", Tri(m.P, 0), N(m.P[3], 0)),
                ("Reaktif güç (kvar)", "Motorun mıknatıslanması için dolaşan güç", Tri(m.Q, 0), N(m.Q[3], 0)),
                ("Görünür güç (kVA)", "Şebekeden çekilen toplam", Tri(m.S, 0), N(m.S[3], 0)),
                ("Nötr akımı (A)", "Dengeli yükte sıfıra yakın olmalı", new[] { "", "", "" }, N(m.IN, 2)),
                ("Dengesizlik (%)", "Gerilim / akım fazları arası fark", new[] { "", "", "" }, N(m.UnbV, 2) + " / " + N(m.UnbI, 2)),
            };
            var grid = new Grid { ColumnSpacing = 0 };
            // Five columns: the label column takes 2.2 shares and the four value columns take one
            // share each.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
            for (int i = 0; i < 4; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var renk = new[] { "#8B5A2B", "#1F2937", "#6B7280", "#0E7490" };
            var etiketler = new[] { "L1", "L2", "L3", "Toplam / ort." };
            // Başlık satırı
            var baslikZemin = new Border { Background = Ui.B("#F1F6FA"), CornerRadius = new CornerRadius(10) };
            Grid.SetColumnSpan(baslikZemin, 5);
            grid.Children.Add(baslikZemin);
            var solBaslik = Ui.Text("ÖLÇÜM", 11, FontWeights.Bold, "#5A6B7D", 60);
            solBaslik.Margin = new Thickness(12, 9, 0, 9);
            grid.Children.Add(solBaslik);
            for (int i = 0; i < 4; i++)
            {
                var chip = new Border { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 7, 14, 7), CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 2, 9, 3), Background = Ui.B(renk[i]), Child = Ui.Text(etiketler[i], 11.5, FontWeights.Bold, "#FFFFFF") };
                Grid.SetColumn(chip, i + 1);
                grid.Children.Add(chip);
            }
            // Data rows start at 1, below the header. Even rows, the second, fourth and so on, get
            // a stripe.
            int row = 1;
            foreach (var (etiket, ipucu, her, ort) in satirlar)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The stripe is added before the row's label and cells, so it is drawn beneath
                // them.
                if (row % 2 == 0)
                {
                    var zebra = new Border { Background = Ui.B("#F8FAFC"), CornerRadius = new CornerRadius(8) };
                    Grid.SetRow(zebra, row);
                    Grid.SetColumnSpan(zebra, 5);
                    grid.Children.Add(zebra);
                }
                var label = new StackPanel { Margin = new Thickness(12, 7, 0, 7) };
                label.Children.Add(Ui.Text(etiket, 13.5, FontWeights.SemiBold));
                label.Children.Add(Ui.Text(ipucu, 11.5, null, "#5A6B7D"));
                Grid.SetRow(label, row);
                grid.Children.Add(label);
                for (int i = 0; i < 4; i++)
                {
                    // The fourth value column (i == 3) shows the total or average in bold teal.
                    // Monospace, right-aligned digits keep the numbers aligned in each column.
                    var c = Ui.Text(i < 3 ? her[i] : ort, 14, i == 3 ? FontWeights.Bold : FontWeights.Normal, i == 3 ? "#0E7490" : "#0C1929");
                    c.FontFamily = Ui.Mono;
                    c.HorizontalAlignment = HorizontalAlignment.Right;
                    c.VerticalAlignment = VerticalAlignment.Center;
                    c.Margin = new Thickness(0, 0, 14, 0);
                    Grid.SetRow(c, row);
                    Grid.SetColumn(c, i + 1);
                    grid.Children.Add(c);
                }
                row++;
            }
            tableHost.Children.Add(grid);
        }

        /// <summary>
        /// ElementAtOrDefault gives null for a missing index, so an array shorter than three shows
        /// dashes instead of throwing.
        /// </summary>
        private static string[] Tri(double?[] a, int d = 1) => new[] { N(a.ElementAtOrDefault(0), d), N(a.ElementAtOrDefault(1), d), N(a.ElementAtOrDefault(2), d) };
    }
}
