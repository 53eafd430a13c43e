/*
 * Builds, in code, a read-only status dashboard inside the page's Body panel: a header, four
 * summary tiles, a status banner, a grid of device cards, and a notice that replaces them when no
 * system data exists. Refresh runs on navigation and on every hub system or state change. It turns
 * the hub's SistemData into a list of Snap records and rebuilds the cards only when the set of
 * slots and names changes, then repaints every card and the summary. Arrange places the cards into
 * one to four equal columns based on the host width, and tapping a card opens that device's own
 * page by its slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;
using Obdavel.Scada.Core;

namespace Obdavel.Scada.Views;

/// <summary>
/// Cihaz durumu — her cihaz ayrı bir kart. Kartlar sayfa genişliğine göre
/// sütunlara kendisi dizilir. Ayrıntı için karta tıklamak cihazın kendi
/// sayfasını açar.
/// </summary>
public sealed partial class DurumPage : Page
{
    /// <summary>
    /// One device card's controls, kept so Paint can update them in place without rebuilding the
    /// tree.
    /// </summary>
    private sealed class Card
    {
        /// <summary>
        /// Index into the hub's Kuyular list for a well, or -1 for the tank; Wrap resolves the
        /// device from it at tap time.
        /// </summary>
        public int Slot;
        public Border Root = null!, Band = null!, Chip = null!, Status = null!;
        public Ui.HandGrid Host = null!;
        public TextBlock Name = null!, Type = null!, ChipText = null!, Last = null!;
        public StackPanel StatusBody = null!;
        /// <summary>
        /// Non-null only while the card is in the "bad" state and its opacity animation has been
        /// created.
        /// </summary>
        public Storyboard? Pulse;
        /// <summary>
        /// Three title/value pairs created in MakeCard and filled in order by Paint from Snap.Vals.
        /// </summary>
        public readonly List<(TextBlock Title, TextBlock Value)> Vals = new();
    }

    /// <summary>
    /// Summary tiles from Ui.Kpi: the card, its big number, its note line and its icon.
    /// </summary>
    private (Border Card, TextBlock Value, TextBlock Note, Border Icon) kTop, kRun, kBad, kOff;
    private Border banner = null!, bannerIcon = null!;
    private FontIcon bannerGlyph = null!;
    private TextBlock bannerTitle = null!, bannerText = null!;
    private Border overlay = null!;
    private TextBlock overlayTitle = null!, overlayText = null!;
    private Button overlayBtn = null!;
    private StackPanel content = null!;
    private TextBlock updated = null!;
    /// <summary>
    /// Column count of the last layout; zero means no layout yet, which makes the next Arrange
    /// rebuild the grid.
    /// </summary>
    private int columns;

    private readonly List<Card> cards = new();
    /// <summary>
    /// The 16-unit column spacing is part of the 336-unit width step Arrange uses per column.
    /// </summary>
    private readonly Grid cardHost = new() { ColumnSpacing = 16, RowSpacing = 16 };
    /// <summary>
    /// Slot:name list of the cards currently built; Refresh compares against it to decide whether
    /// cards must be recreated.
    /// </summary>
    private string signature = "";

    public DurumPage()
    {
        InitializeComponent();
        // The whole visual tree is made once here; later calls only change texts, brushes and the
        // card grid.
        Build();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Both events route to Refresh, so any change in system data or in connection or login
        // state repaints the page; removing them in OnNavigatedFrom stops updates while the page
        // is off screen.
        App.Hub.SistemChanged += Refresh;
        App.Hub.StateChanged += Refresh;
        Refresh();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        App.Hub.SistemChanged -= Refresh;
        App.Hub.StateChanged -= Refresh;
        // Forever-repeating pulses would otherwise keep running after the page is left.
        foreach (var c in cards) c.Pulse?.Stop();
    }

    private void Build()
    {
        // The refresh/source line rides the same row as the title.
        var head = new Grid { ColumnSpacing = 14 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Ui.Text("Cihaz durumu", 24, FontWeights.Bold, "#0C1929"));
        var subtitle = Ui.Text("Her cihaz ayrı kartta. Sorunlu olan kırmızı görünür; ayrıntı için karta tıklayın.", 13.5, color: "#5A6B7D");
        subtitle.TextWrapping = TextWrapping.Wrap;
        titles.Children.Add(subtitle);
        head.Children.Add(titles);

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        updated = Ui.Text("", 12.5, FontWeights.SemiBold, "#5A6B7D");
        updated.VerticalAlignment = VerticalAlignment.Center;
        right.Children.Add(updated);

        var scadaBtn = Ui.ActionButton("SCADA ekranı", "\uE9D9", false);
        // App.MainWin may be null, in which case the click does nothing.
        scadaBtn.Click += (_, _) => App.MainWin?.Go("scada", null);
        right.Children.Add(scadaBtn);
        Grid.SetColumn(right, 1);
        head.Children.Add(right);
        Body.Children.Add(head);

        content = new StackPanel { Spacing = 14 };

        // --- Özet kutuları -------------------------------------------
        kTop = Ui.Kpi("Toplam cihaz", "\uE950", "#0891B2");
        kRun = Ui.Kpi("Çalışan kuyu", "\uE768", "#059669");
        kBad = Ui.Kpi("Sorunlu", "\uE7BA", "#DC2626");
        kOff = Ui.Kpi("Çevrimdışı", "\uEB5E", "#475569");

        var kpis = new Grid { ColumnSpacing = 14 };
        int col = 0;
        foreach (var k in new[] { kTop, kRun, kBad, kOff })
        {
            kpis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Tile numbers are enlarged here rather than in Ui.Kpi.
            k.Value.FontSize = 30;
            Grid.SetColumn(k.Card, col++);
            kpis.Children.Add(k.Card);
        }
        content.Children.Add(kpis);

        // --- Ana durum çubuğu ------------------------------------------
        bannerGlyph = Ui.Icon("\uE73E", 20, "#FFFFFF");
        bannerIcon = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
            Child = bannerGlyph, VerticalAlignment = VerticalAlignment.Top,
        };

        bannerTitle = Ui.Text("", 18, FontWeights.Bold, "#0C1929");
        bannerText = Ui.Text("", 13.5, color: "#0C1929");
        bannerText.TextWrapping = TextWrapping.Wrap;
        bannerText.TextTrimming = TextTrimming.None;

        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(bannerTitle);
        texts.Children.Add(bannerText);

        var bannerGrid = new Grid { ColumnSpacing = 14 };
        bannerGrid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        bannerGrid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bannerGrid.Children.Add(bannerIcon);
        Grid.SetColumn(texts, 1);
        bannerGrid.Children.Add(texts);

        banner = new Border
        {
            Child = bannerGrid,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 12, 16, 12),
            BorderThickness = new Thickness(1),
        };
        content.Children.Add(banner);

        cardHost.SizeChanged += (_, e) =>
        {
            // Ignores width changes of one unit or less, so small layout jitter doesn't rebuild
            // the grid; Arrange itself still skips work when the column count stays the same.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1) Arrange(e.NewSize.Width);
        };
        content.Children.Add(cardHost);

        Body.Children.Add(content);

        // --- Giriş gerekli ekranı ------------------------------------
        overlayTitle = Ui.Text("", 20, FontWeights.Bold, "#0C1929");
        overlayText = Ui.Text("", 14, color: "#5A6B7D");
        overlayText.TextWrapping = TextWrapping.Wrap;
        overlayText.TextTrimming = TextTrimming.None;
        overlayBtn = Ui.ActionButton("Giriş yap", "\uE77B", true);
        // The target page is chosen at click time from the current hub state, matching the button
        // text Refresh sets.
        overlayBtn.Click += (_, _) =>
            App.MainWin?.Go(App.Hub.State == HubState.LoggedOut ? "giris" : "ayarlar", null);

        var panel = new StackPanel { Spacing = 10, MaxWidth = 560 };
        panel.Children.Add(overlayTitle);
        panel.Children.Add(overlayText);
        panel.Children.Add(overlayBtn);

        overlay = Ui.Card(panel, 24);
        overlay.HorizontalAlignment = HorizontalAlignment.Left;
        // Hidden until Refresh finds no system data.
        overlay.Visibility = Visibility.Collapsed;
        Body.Children.Add(overlay);
    }

    private void Refresh()
    {
        var hub = App.Hub;
        var d = hub.Sistem;
        // A null Sistem means there is nothing to show, either because the user is logged out or
        // because the server can't be reached; in both cases the normal content is hidden.
        if (d is null)
        {
            // Says what's missing and offers the one fix that applies.
            content.Visibility = Visibility.Collapsed;
            overlay.Visibility = Visibility.Visible;

            bool loggedOut = hub.State == HubState.LoggedOut;
            overlayTitle.Text = loggedOut ? "Canlı sisteme giriş gerekli" : "Sunucuya ulaşılamıyor";
            // When not logged out, the hub's last error text is shown, or a generic no-connection
            // message when that is null, followed by the retry note.
            overlayText.Text = loggedOut
                ? "Cihazları görmek için kullanıcı adınız ve şifrenizle giriş yapın."
                : (hub.LastError ?? "Bağlantı yok.") + " Otomatik olarak yeniden denenecek.";
            overlayBtn.Content = loggedOut ? "Giriş yap" : "Bağlantı ayarları";
            return;
        }
        overlay.Visibility = Visibility.Collapsed;
        content.Visibility = Visibility.Visible;

        // Demo entries are kept only when the hub itself is in demo mode.
        var snaps = Snaps(d, hub.State == HubState.Demo);

        // Aynı cihaz kümesiyse kartları tekrar kurma — sadece metinler değişsin.
        // The list carries live values, so only slot and name enter the identity.
        var sig = string.Join("|", snaps.Select(s => s.Slot + ":" + s.Ad));
        // Example: wells at slots 0 and 2 plus the tank give "0:K1|2:K3|-1:Depo"; adding, removing
        // or renaming a device changes it and rebuilds every card, while changed readings only
        // repaint.
        if (sig != signature)
        {
            signature = sig;
            BuildCards(snaps);
        }

        // Cards and snaps pair by position, which holds because BuildCards creates one card per
        // snap in the same order.
        for (int i = 0; i < snaps.Count && i < cards.Count; i++)
            Paint(cards[i], snaps[i]);

        Summary(snaps);
        // Source + freshness on one line beside the title.
        updated.Text = "Son güncelleme " +
            (hub.State == HubState.Live || d.Zaman == ""
                ? DateTime.Now.ToString("HH:mm:ss") : d.Zaman) +
            (d.Demo && hub.State == HubState.Live ? " · demo" : "");
    }

    /// <summary>
    /// Display-ready snapshot of one device: problems already split into faults (Bad) and warnings
    /// (Warn), three labelled values, and the large status text (Big) with its subline (BigSub).
    /// </summary>
    private sealed record Snap(int Slot, string Ad, bool Depo, bool Online, bool Calisiyor,
        string Mod, List<string> Bad, List<string> Warn, string SonVeri,
        (string Title, string Value)[] Vals, string Big, string BigSub);

    /// <summary>
    /// Produces wells first in list order, then at most one tank at the end.
    /// </summary>
    private static List<Snap> Snaps(SistemData d, bool demoMode)
    {
        var list = new List<Snap>();
        for (int i = 0; i < d.Kuyular.Count; i++)
        {
            var k = d.Kuyular[i];
            // Undefined wells are skipped, and so are demo wells unless demoMode is set; Slot
            // still records the original index i, so skipped entries leave gaps rather than
            // shifting later slots.
            if (!k.Tanimli || (k.Demo && !demoMode)) continue;

            var bad = new List<string>();
            var warn = new List<string>();
            // Faults and warnings are collected only for online devices, so an offline device has
            // empty lists and Paint shows it as offline whatever its last flags were.
            if (k.Online)
            {
                // ArizaKisa is used when non-empty, otherwise a generic inverter fault text.
                if (k.Ariza) bad.Add(k.ArizaKisa != "" ? k.ArizaKisa : "İnverter arızası");
                if (k.AcilStop) bad.Add("Acil stop basılı");
                if (k.ElektrikYok) bad.Add("Elektrik yok");
                // An overloaded pump or low power factor is the device's problem too.
                if (k.Energy is {Ok: true} en)
                {
                    // Only the level and the situation text of the energy verdict are used.
                    var (level, _, situation) = EnergyAnalysis.Overall(en, EnergyAnalysis.Analyze(en));
                    // Skipped when there is no mains power, since "Elektrik yok" already names the
                    // cause.
                    if (level == "bad" && !k.ElektrikYok) bad.Add(situation);
                }
                if (k.KapiAcik) warn.Add("Kapı açık");
            }

            // The second value is power in kW when the energy data carries it, otherwise the
            // frequency in Hz.
            var pair = k.Energy?.Kw is double kw
                ? ("Güç", Fmt.N(kw, 1) + " kW")
                : ("Frekans", Fmt.Unit(k.Hz, 1, "Hz"));

            // Any mode other than "manuel", including an empty one, shows as automatic.
            var mod = k.Mod == "manuel" ? "Manuel" : "Otomatik";
            // Example of BigSub: automatic mode with AcEsik 30 and KapatEsik 90 gives "Otomatik ·
            // depo %30 altında açılır, %90 olunca kapanır"; without both thresholds it falls back
            // to "depo seviyesine göre".
            list.Add(new Snap(
                Slot: i,
                Ad: k.Ad,
                Depo: false,
                Online: k.Online,
                Calisiyor: k.Calisiyor,
                Mod: mod,
                Bad: bad,
                Warn: warn,
                SonVeri: k.SonVeri,
                Vals: new[]
                {
                    ("Motor akımı", Fmt.Unit(k.Akim, 1, "A")),
                    pair,
                    ("Debi", Fmt.Unit(k.Debi, 1, "m³/h")),
                },
                Big: k.Calisiyor ? "ÇALIŞIYOR" : "DURUYOR",
                BigSub: mod + (k.Mod == "manuel"
                    ? (k.Calisiyor ? " · elle açıldı" : " · elle kapatıldı")
                    : k.AcEsik is int a && k.KapatEsik is int ka
                        ? $" · depo %{a} altında açılır, %{ka} olunca kapanır"
                        : " · depo seviyesine göre")));
        }

        var depo = d.Depo;
        // Mirrors the well filter: the tank needs Tanimli and is dropped when it is a demo entry
        // outside demo mode.
        if (depo.Tanimli && (!depo.Demo || demoMode))
        {
            var bad = new List<string>();
            var warn = new List<string>();
            if (depo.Online)
            {
                // KlorBitti and KapiAcik are nullable, so only an explicit true raises the fault
                // or warning; null counts as unknown.
                if (depo.KlorBitti == true) bad.Add("Klor bitti");
                if (depo.KapiAcik == true) warn.Add("Kapı açık");
            }

            // Volume returns a number text and a unit; a "—" number means no value and is shown
            // alone, without the unit.
            var (volVal, volU) = WellMimic.Volume(depo.CikisLitre);

            // Outflow rate is preferred, and the delivered volume is the fallback.
            var pair = depo.CikisDebi is double cd
                ? ("Çıkış debisi", Fmt.N(cd, 1) + " m³/h")
                : ("Çıkan su", volVal == "—" ? "—" : volVal + " " + volU);

            // Slot -1 marks the tank; with Mod empty and Calisiyor false, a healthy online tank is
            // painted "ok", never "run" or "stop". Big shows the level as a percentage, or NORMAL
            // when the level is unknown.
            list.Add(new Snap(
                Slot: -1,
                Ad: depo.Ad,
                Depo: true,
                Online: depo.Online,
                Calisiyor: false,
                Mod: "",
                Bad: bad,
                Warn: warn,
                SonVeri: depo.SonVeri,
                Vals: new[]
                {
                    ("Seviye", depo.Seviye is double sv ? "%" + Fmt.N(sv, 0) : "—"),
                    pair,
                    ("Klor tankı", depo.KlorBitti is null ? "—" : depo.KlorBitti == true ? "Bitti" : "Var"),
                },
                Big: depo.Seviye is double s ? "%" + Fmt.N(s, 0) : "NORMAL",
                BigSub: depo.Seviye is null ? "Seviye bilinmiyor" : "Depo seviyesi"));
        }
        return list;
    }


    private void BuildCards(List<Snap> list)
    {
        // Old pulses are stopped before their cards are discarded.
        foreach (var c in cards) c.Pulse?.Stop();
        cards.Clear();
        cardHost.Children.Clear();
        foreach (var s in list) cards.Add(MakeCard(s));
        columns = 0;                      // force re-layout on next Arrange
        // ActualWidth may still be 0 before the first layout pass, and Arrange then falls back to
        // its default column count.
        Arrange(cardHost.ActualWidth);
    }

    private void Arrange(double width)
    {
        // With no cards there is nothing to lay out, and the previous grid definitions stay as
        // they are.
        if (cards.Count == 0) return;
        // Before layout is measured (width 0) pick a sane default so the grid
        // doesn't pin to one column until the first SizeChanged fires.
        int cols = width < 10 ? Math.Min(3, cards.Count)
            : Math.Clamp((int)((width + 16) / 336), 1, 4);
        // Don't leave empty columns that stretch the single/two remaining cards wide.
        cols = Math.Min(cols, Math.Max(1, cards.Count));
        // Example: width 1000 gives (1000+16)/336 = 3.02, so 3 columns, because n columns of 320
        // with 16 between them need 336·n−16 units; with only 2 cards that is then capped at 2.
        // The rebuild is skipped when the count is unchanged and every card is already in the
        // grid.
        if (cols == columns && cardHost.Children.Count == cards.Count) return;
        columns = cols;

        // Hosts are removed and re-added because their row and column change with the column
        // count.
        cardHost.Children.Clear();
        cardHost.ColumnDefinitions.Clear();
        cardHost.RowDefinitions.Clear();
        for (int c = 0; c < cols; c++)
            cardHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Ceiling division: 5 cards in 3 columns give 2 rows.
        int rows = (cards.Count + cols - 1) / cols;
        for (int r = 0; r < rows; r++)
            cardHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < cards.Count; i++)
        {
            var h = cards[i].Host;
            // Cards fill row by row: with 3 columns, index 4 goes to row 1, column 1.
            Grid.SetColumn(h, i % cols);
            Grid.SetRow(h, i / cols);
            cardHost.Children.Add(h);
        }
    }

    /// <summary>
    /// The card body navigates: the controls live on the device screen,
    /// this one is for reading.
    /// </summary>
    private static Ui.HandGrid Wrap(Card c)
    {
        // The card body goes inside the clickable HandGrid, and Arrange places that wrapper in the
        // grid.
        var host = Ui.Clickable(c.Root);
        // RefFor is called with the card's slot when tapped, so the tank passes -1.
        host.Tapped += (_, _) => App.MainWin?.OpenDevice(App.Hub.RefFor(c.Slot));
        return host;
    }

    /// <summary>Card skeleton — grows with the page, values come in Paint.</summary>
    private Card MakeCard(Snap s)
    {
        // Only the slot is fixed at creation; everything that depends on state is left to Paint,
        // which Refresh calls right after BuildCards.
        var c = new Card { Slot = s.Slot };

        var logo = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
            Background = Ui.B("#FFFFFF", 0.92), Padding = new Thickness(5),
            Child = new Image { Source = Ui.Img(s.Depo ? "tank.png" : "pompa.png"), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform },
        };

        // The name is also rewritten on every Paint.
        c.Name = Ui.Text(s.Ad, 17, FontWeights.Bold, "#FFFFFF");
        // The type label and logo image stay fixed per card; a switch between well and tank
        // changes the slot (-1 versus an index) and so the signature, which rebuilds the card.
        c.Type = Ui.Text(s.Depo ? "DEPO" : "KUYU", 11, FontWeights.Bold, "#FFFFFF", 80);
        c.Type.Opacity = 0.85;
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 0 };
        mid.Children.Add(c.Type);
        mid.Children.Add(c.Name);

        // Filled by Paint: offline text, online text for the tank, or the upper-cased mode for a
        // well.
        c.ChipText = Ui.Text("", 11, FontWeights.Bold, "#FFFFFF", 60);
        c.Chip = new Border
        {
            Child = c.ChipText, CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4, 10, 5), Background = Ui.B("#FFFFFF", 0.22),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(logo);
        Grid.SetColumn(mid, 1);
        row.Children.Add(mid);
        Grid.SetColumn(c.Chip, 2);
        row.Children.Add(c.Chip);

        // Only the top corners are rounded so the band sits flush on the card body; its gradient
        // comes from Paint.
        c.Band = new Border
        {
            Child = row, Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(17, 17, 0, 0),
        };

        c.StatusBody = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // MinHeight keeps the status box at least 118 units tall whether it holds two lines or a
        // list of faults.
        c.Status = new Border
        {
            Child = c.StatusBody, CornerRadius = new CornerRadius(14), MinHeight = 118,
            Padding = new Thickness(14, 12, 14, 12), BorderThickness = new Thickness(1),
        };

        var lv = new Grid { ColumnSpacing = 10 };
        // Always three value columns, matching the three entries every Snap carries in Vals.
        for (int i = 0; i < 3; i++)
        {
            lv.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var t = Ui.Text("", 11, FontWeights.Bold, "#5A6B7D", 50);
            // Values show a dash until the first Paint.
            var v = Ui.Text("—", 19, FontWeights.Bold, "#0C1929");
            var g = new StackPanel { Spacing = 1 };
            g.Children.Add(t); g.Children.Add(v);
            Grid.SetColumn(g, i);
            lv.Children.Add(g);
            c.Vals.Add((t, v));
        }

        c.Last = Ui.Text("", 12.5, color: "#5A6B7D");
        var lastRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        lastRow.Children.Add(Ui.Text("Detay", 12.5, FontWeights.Bold, "#0E7490"));
        lastRow.Children.Add(Ui.Icon("\uE76C", 11, "#0E7490"));
        // Both children share one Grid cell: the last-data text sits at the left and the Detay
        // link is right-aligned on the same row.
        var last = new Grid();
        last.Children.Add(c.Last);
        last.Children.Add(lastRow);

        var lvStack = new StackPanel { Spacing = 14, Padding = new Thickness(14, 14, 14, 12) };
        lvStack.Children.Add(c.Status);
        lvStack.Children.Add(lv);
        lvStack.Children.Add(new Border { Height = 1, Background = Ui.B("#E9EFF5") });
        lvStack.Children.Add(last);

        var stack = new StackPanel();
        stack.Children.Add(c.Band);
        stack.Children.Add(lvStack);
        c.Root = new Border
        {
            Child = stack, CornerRadius = new CornerRadius(18),
            Background = Ui.B("#FFFFFF"),
            BorderBrush = Ui.B("#E3EDF5"), BorderThickness = new Thickness(1),
        };

        // The host, not Root, is what goes into the card grid.
        c.Host = Wrap(c);
        return c;
    }

    private static void Paint(Card c, Snap s)
    {
        // Local helper for the centred, wrapping bold lines of the status box.
        TextBlock Big(string t, double size, string color)
        {
            var l = Ui.Text(t, size, FontWeights.Bold, color, 60);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            l.TextAlignment = TextAlignment.Center;
            l.TextWrapping = TextWrapping.Wrap;
            l.TextTrimming = TextTrimming.None;
            return l;
        }

        // Precedence: offline beats everything, then any fault, then any warning; a healthy tank
        // is "ok" and a healthy well is "run" or "stop" by Calisiyor.
        var state = !s.Online ? "off"
            : s.Bad.Count > 0 ? "bad"
            : s.Warn.Count > 0 ? "warn"
            : s.Depo ? "ok"
            : s.Calisiyor ? "run" : "stop";

        c.Name.Text = s.Ad;

        // ---- Başlık şeridi ------------------------------------------
        var g = state switch
        {
            "off" => Ui.Gradient(0, 0, 1, 0, (0, "#94A3B8"), (1, "#64748B")),
            "bad" => Ui.Gradient(0, 0, 1, 0, (0, "#FF4D57"), (1, "#C8102E")),
            "warn" => Ui.Gradient(0, 0, 1, 0, (0, "#F59E0B"), (1, "#D97706")),
            _ => Ui.Gradient(0, 0, 1, 0, (0, "#10B981"), (1, "#047857")),
        };
        // "ok", "run" and "stop" all fall to the green default band.
        c.Band.Background = g;

        c.ChipText.Text = !s.Online ? "ÇEVRİMDIŞI"
            : s.Depo ? "ÇEVRİMİÇİ" : Fmt.Upper(s.Mod);

        c.Root.BorderBrush = Ui.B(
            state == "bad" ? "#DC2626" : state == "warn" ? "#FCD34D" : "#E3EDF5");
        // Bad and warn cards get a 2-unit coloured border; the others go back to the thin neutral
        // one, so a repaint after recovery restores it.
        c.Root.BorderThickness = new Thickness((state == "bad" || state == "warn") ? 2 : 1);

        // ---- Durum kutusu -------------------------------------------
        c.StatusBody.Children.Clear();
        // The status box is rebuilt each Paint, because its number of lines depends on how many
        // faults and warnings there are.
        switch (state)
        {
            case "off":
                c.Status.Background = Ui.B("#F1F5F9");
                c.Status.BorderBrush = Ui.B("#E2E8F0");
                c.StatusBody.Children.Add(Big("ÇEVRİMDIŞI", 26, "#64748B"));
                // Rel's text is lowercased with Fmt.TR so it runs on inside the sentence.
                c.StatusBody.Children.Add(Big("Bağlantı yok · son veri " + Rel(s.SonVeri).ToLower(Fmt.TR), 13, "#64748B"));
                break;

            case "bad":
                c.Status.Background = Ui.Gradient(0, 0, 1, 1, (0, "#EF4444"), (1, "#B91C1C"));
                c.Status.BorderBrush = Ui.B("#B91C1C");
                // The first fault is the headline at 24 points, or 19 when its text is longer than
                // 22 characters; further faults are 15, then warnings follow smaller, then the
                // pump state for wells.
                for (int i = 0; i < s.Bad.Count; i++)
                    c.StatusBody.Children.Add(Big(Fmt.Upper(s.Bad[i]),
                        i == 0 ? (s.Bad[i].Length > 22 ? 19 : 24) : 15, "#FFFFFF"));
                foreach (var w in s.Warn)
                    c.StatusBody.Children.Add(Big(Fmt.Upper(w), 13, "#FFE4E6"));
                if (!s.Depo)
                    c.StatusBody.Children.Add(Big(s.Calisiyor ? "Pompa çalışıyor" : "Pompa duruyor", 12.5, "#FFE4E6"));
                break;

            case "warn":
                c.Status.Background = Ui.B("#FFFBEB");
                c.Status.BorderBrush = Ui.B("#FCD34D");
                for (int i = 0; i < s.Warn.Count; i++)
                    c.StatusBody.Children.Add(Big(Fmt.Upper(s.Warn[i]),
                        i == 0 ? (s.Warn[i].Length > 22 ? 19 : 24) : 15, "#B45309"));
                // The closing line gives a tank's label and level, for example "Depo seviyesi
                // %64", or a well's run state and lower-cased mode.
                c.StatusBody.Children.Add(Big(
                    s.Depo ? (s.BigSub + " " + s.Big)
                    : (s.Calisiyor ? "Pompa çalışıyor" : "Pompa duruyor") + " · " + s.Mod.ToLower(Fmt.TR),
                    12.5, "#92400E"));
                break;

            case "run":
                c.Status.Background = Ui.Gradient(0, 0, 0, 1, (0, "#ECFDF5"), (1, "#D1FAE5"));
                c.Status.BorderBrush = Ui.B("#A7F3D0");
                c.StatusBody.Children.Add(Big(s.Big, 28, "#047857"));
                c.StatusBody.Children.Add(Big(s.BigSub, 13, "#047857"));
                break;

            default:
                c.Status.Background = Ui.B(s.Depo ? "#F0F9FF" : "#F8FAFC");
                c.Status.BorderBrush = Ui.B(s.Depo ? "#BAE6FD" : "#E2E8F0");
                // Reached for "stop" and "ok": a tank shows its level larger than a stopped well's
                // DURUYOR.
                c.StatusBody.Children.Add(Big(s.Big, s.Depo ? 34 : 28, s.Depo ? "#0369A1" : "#475569"));
                c.StatusBody.Children.Add(Big(s.BigSub, 13, "#5A6B7D"));
                break;
        }

        // ---- Müdahale edilmeli uyarısı (yanıp söner) -------------------
        if (state == "bad")
        {
            // The storyboard is created and started once when the card enters "bad"; later
            // repaints in that state leave it running rather than restarting it.
            if (c.Pulse is null)
            {
                c.Pulse = new Storyboard();
                // Opacity swings between 1 and 0.72, 1.2 seconds each way.
                var anim = new DoubleAnimation
                {
                    From = 1, To = 0.72,
                    Duration = new Duration(TimeSpan.FromSeconds(1.2)),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                Storyboard.SetTarget(anim, c.Status);
                Storyboard.SetTargetProperty(anim, nameof(Border.Opacity));
                c.Pulse.Children.Add(anim);
                c.Pulse.Begin();
            }
        }
        else if (c.Pulse is not null)
        {
            // Leaving "bad" stops and drops the storyboard and resets opacity to full, so the next
            // "bad" starts a fresh one.
            c.Pulse.Stop();
            c.Pulse = null;
            c.Status.Opacity = 1;
        }

        // ---- Alt kutular --------------------------------------------
        for (int i = 0; i < c.Vals.Count && i < s.Vals.Length; i++)
        {
            // Titles are upper-cased; values turn grey when the device is offline, since they are
            // then its last known readings.
            c.Vals[i].Title.Text = Fmt.Upper(s.Vals[i].Title);
            c.Vals[i].Value.Text = s.Vals[i].Value;
            c.Vals[i].Value.Foreground = Ui.B(s.Online ? "#0C1929" : "#94A3B8");
        }

        c.Last.Text = "Son veri: " + Rel(s.SonVeri);
    }

    /// <summary>
    /// "z zaman önce" — zaman "dd.MM.yyyy HH:mm:ss" ya da "yyyy-MM-dd HH:mm:ss"
    /// biçiminde gelir. Çözülemezse ham metin döner.
    /// </summary>
    private static string Rel(string sonVeri)
    {
        // Blank text and a lone dash both mean no data.
        if (string.IsNullOrWhiteSpace(sonVeri) || sonVeri == "—") return "Veri yok";
        var formats = new[]
        {
            "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm",
        };
        // Unparseable input is returned unchanged so the raw text still shows; parsing uses the
        // invariant culture and treats the time as local.
        if (!DateTime.TryParseExact(sonVeri.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt)) return sonVeri;

        // Example: 90 minutes gives TotalHours 1.5 and so "1 saat önce", and 50 hours gives "2 gün
        // önce". Values are truncated, not rounded, and a time in the future gives a negative span
        // and so "Az önce".
        var fark = DateTime.Now - dt;
        if (fark.TotalMinutes < 1) return "Az önce";
        if (fark.TotalHours < 1) return ((int)fark.TotalMinutes) + " dk önce";
        if (fark.TotalDays < 1) return ((int)fark.TotalHours) + " saat önce";
        return ((int)fark.TotalDays) + " gün önce";
    }

    // ================================================================
    // Özet ve üst çubuk
    // ================================================================

    private void Summary(List<Snap> list)
    {
        // Counts mirror Paint's precedence: faults and warnings count only online devices, a
        // device with a fault isn't also counted as a warning, and offline devices are counted
        // apart.
        int total = list.Count;
        int run = list.Count(s => !s.Depo && s.Online && s.Calisiyor);
        int kuyu = list.Count(s => !s.Depo);
        var bad = list.Where(s => s.Online && s.Bad.Count > 0).ToList();
        var warn = list.Where(s => s.Online && s.Bad.Count == 0 && s.Warn.Count > 0).ToList();
        var off = list.Where(s => !s.Online).ToList();

        // ---- 4'lü özet kutuları --------------------------------------
        kTop.Value.Text = total.ToString(Fmt.TR);
        // At most one tank snapshot exists, so the note can say "1 depo" outright.
        kTop.Note.Text = kuyu + " kuyu" + (list.Any(s => s.Depo) ? " · 1 depo" : "");

        kRun.Value.Text = run + " / " + kuyu;
        kRun.Note.Text = run == 0 ? "Şu an çalışan kuyu yok" : "kuyu çalışıyor";

        // The problem tile counts faulty and warned devices together, and its note names the worse
        // kind.
        kBad.Value.Text = (bad.Count + warn.Count).ToString(Fmt.TR);
        kBad.Note.Text = bad.Count > 0 ? "arıza var" : warn.Count > 0 ? "uyarı var" : "sorun yok";

        kOff.Value.Text = off.Count.ToString(Fmt.TR);
        kOff.Note.Text = off.Count == 0 ? "hepsi bağlı" : "bağlantı yok";

        // Tone gets "none" when nothing applies, which selects its neutral default colours.
        Tone(kBad, bad.Count > 0 ? "bad" : warn.Count > 0 ? "warn" : "none", "#DC2626");
        Tone(kOff, off.Count > 0 ? "off" : "none", "#475569");

        // ---- Üst çubuk ----------------------------------------------
        var lines = new List<string>();
        // One banner line per problem device, faults before warnings, each listing all of its
        // fault and warning texts.
        foreach (var s in bad.Concat(warn))
            lines.Add(s.Ad + " — " + string.Join(", ", s.Bad.Concat(s.Warn)));
        if (off.Count > 0)
            lines.Add(off.Count + " cihaz çevrimdışı: " + string.Join(", ", off.Select(s => s.Ad)));

        string tone;
        string icon;
        string head;
        // The headline follows the worst case present: fault, then warning, then offline, then all
        // normal.
        if (bad.Count > 0)
        {
            tone = "bad";
            icon = "\uE7BA";
            head = bad.Count + " cihazda arıza var";
        }
        else if (warn.Count > 0)
        {
            tone = "warn";
            icon = "\uE7BA";
            head = warn.Count + " cihazda uyarı var";
        }
        else if (off.Count > 0)
        {
            tone = "off";
            icon = "\uEB5E";
            head = off.Count + " cihaz çevrimdışı";
            // With no faults or warnings, the offline summary is the only line; it is swapped for
            // a fuller sentence noting that values may be stale.
            lines.RemoveAt(lines.Count - 1);
            lines.Add("Bağlantısı olmayan: " + string.Join(", ", off.Select(s => s.Ad))
                + ". Son değerleri eski olabilir.");
        }
        else
        {
            tone = "ok";
            icon = "\uE73E";
            head = "Tüm cihazlar normal çalışıyor";
            // Lines is empty in this branch, so this is the only line.
            lines.Add(total + " cihaz bağlı · " + run + " kuyu çalışıyor");
        }

        bannerTitle.Text = head;
        bannerText.Text = string.Join("\n", lines);
        bannerGlyph.Glyph = icon;

        // Colours for the banner background, border, icon tile, title and body text, chosen by
        // tone.
        var (bg, bd, logoBg, ink, sub) = tone switch
        {
            "bad" => ("#DC2626", "#DC2626", "#33FFFFFF", "#FFFFFF", "#F2FFFFFF"),
            "warn" => ("#FFFBEB", "#FCD34D", "#D97706", "#B45309", "#92400E"),
            "off" => ("#F1F5F9", "#CBD5E1", "#94A3B8", "#334155", "#5A6B7D"),
            _ => ("#ECFDF5", "#86EFAC", "#059669", "#047857", "#065F46"),
        };

        banner.Background = Ui.B(bg);
        banner.BorderBrush = Ui.B(bd);
        bannerIcon.Background = Ui.B(logoBg);
        bannerTitle.Foreground = Ui.B(ink);
        bannerText.Foreground = Ui.B(sub);
    }

    /// <summary>
    /// Recolours one summary tile: "bad" and "warn" fill it with a strong colour and turn text and
    /// icon white, while every other tone keeps a light tile.
    /// </summary>
    private static void Tone(
        (Border Root, TextBlock Value, TextBlock Note, Border Icon) k,
        string tone, string iconColor)
    {
        var (bg, bd, ink, sub) = tone switch
        {
            "bad" => ("#DC2626", "#DC2626", "#FFFFFF", "#F2FFFFFF"),
            "warn" => ("#D97706", "#D97706", "#FFFFFF", "#F2FFFFFF"),
            "off" => ("#E2E8F0", "#CBD5E1", "#334155", "#475569"),
            _ => ("#E8FFFFFF", "#DBE7F1", "#0C1929", "#5A6B7D"),
        };

        k.Root.Background = Ui.B(bg);
        k.Root.BorderBrush = Ui.B(bd);
        k.Value.Foreground = Ui.B(ink);
        k.Note.Foreground = Ui.B(sub);

        bool onColor = tone == "bad" || tone == "warn";
        k.Icon.Background = onColor
            ? Ui.B("#FFFFFF", 0.22)
            : Ui.B(iconColor, 0.12);

        // Başlık satırı renkli zeminde okunaklı kalsın diye aynı kurala uyar.
        if (k.Root.Child is Grid bar && bar.Children.Count > 1
            && bar.Children[1] is StackPanel col
            && col.Children.Count > 0 && col.Children[0] is TextBlock note)
        {
            // Applies only when the tile root holds a Grid whose second child is a StackPanel
            // starting with a TextBlock; otherwise that label keeps its colour.
            note.Foreground = Ui.B(onColor ? "#E6FFFFFF" : "#5A6B7D");
        }

        // The icon colour follows the same rule when the icon tile holds a FontIcon.
        if (k.Icon.Child is FontIcon icon)
            icon.Foreground = Ui.B(onColor ? "#FFFFFF" : iconColor);
    }
}
