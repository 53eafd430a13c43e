/*
 * Builds and drives a detail screen for either a well pump or a reservoir, chosen at navigation
 * from the Bolum of the incoming DeviceRef. The shell is built in code once per navigation
 * (BuildKuyu or BuildDepo, each using BuildBanner, ControlCard, ConnCard and Host), and the
 * builders keep references to tiles, sensors and buttons in fields. A one-second dispatcher timer
 * calls LoadAsync on a polling interval. Each successful load stores the snapshot, and Render
 * updates those fields in place through the banner, cause box, tiles, control buttons and
 * connection units rather than rebuilding them. Commands go through Cmd, which marks the page
 * busy, sends the request and then reloads, while Responsive moves the side column whenever the
 * page width changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Obdavel.Scada.Core;

namespace Obdavel.Scada.Views
{
    /// <summary>Kuyu / Depo detay ekranı.
    /// Şema: bar → uyarı bandı (neden + ne yapmalı) → şema + ölçümler + kontrol.
    /// Enerji sorunu otomatik tespit edilip bantta yazılı gösterilir;
    /// detayı enerji analizi sayfasında.</summary>
    public sealed partial class DevicePage : Page
    {
        // ---------------------------------------------------------- durum
        DeviceSnapshot snap;
        /// <summary>
        /// Current device reference, replaced in OnNavigatedTo; Render, Cmd and the navigation
        /// links all read it, and IsDepo is derived from its Bolum.
        /// </summary>
        DeviceRef r = new(null, 0, "kuyu", true);
        /// <summary>
        /// Created anew on each navigation and stopped in OnNavigatedFrom; its Tick drives OnTick
        /// every second.
        /// </summary>
        Microsoft.UI.Dispatching.DispatcherQueueTimer timer;
        /// <summary>
        /// Seconds counted by OnTick; it is never reset, so only its remainder against the poll
        /// interval matters.
        /// </summary>
        int tick;
        /// <summary>
        /// busy is set while a command is in flight and disables the command buttons in
        /// RenderControls; loading keeps LoadAsync from overlapping itself when a tick fires during
        /// a slow request or Cmd reloads.
        /// </summary>
        bool busy, loading;

        // kabuk (iskelet bir kez kurulur, değerleri canlı veride yerinde güncellenir)
        Grid main;
        /// <summary>
        /// main and side are set by Host; Responsive does nothing while either is null, that is
        /// before a builder has run.
        /// </summary>
        StackPanel side;
        Border banner, bannerIcon, causeBox;
        StackPanel causeList;
        FontIcon bannerGlyph;
        TextBlock bannerTitle, bannerDetail;
        /// <summary>
        /// One label/value pair per banner cell, in label order; SetBanner fills the values by
        /// index.
        /// </summary>
        readonly List<(TextBlock Lbl, TextBlock Val)> bannerCells = new();
        /// <summary>
        /// Dividers between banner cells, one fewer than the cells; SetBanner recolours them with
        /// the tone.
        /// </summary>
        readonly List<Border> bannerSeps = new();
        /// <summary>
        /// barKey remembers the device identity last pushed to the main window's device bar.
        /// causeKey starts as "?", and BuildBanner sets it back to "?" with each new cause box, so
        /// that the first RenderCauses call for a box differs even for an empty list and sets the
        /// box's visibility once.
        /// </summary>
        string barKey = "", causeKey = "?";

        /// <summary>
        /// mimicKey holds the target name and main-tank flag the well mimic was last built for; an
        /// empty value forces a rebuild on the first render.
        /// </summary>
        WellMimic mimic; string mimicKey = "";
        BigTile kPreset, kRpm, kGuc, kAkim, kSebeke, kSic;
        Grid tilesInv, tilesEnergy;                // İnverter ↔ Enerji panosu (göster/gizle)
        BigTile eKw, eAmp, eVolt, ePf, eKwh;
        Border eBox; Border eIc; FontIcon eGlyph; TextBlock eTitle;
        Sensor sElek, sKapiK, sDon;
        TextBlock tCiko, tBara, tPv, tSure;
        Button bSeviye, bSamandira, bManuel, bAc, bKapat, bReset, bBoruAc, bBoruKapat;
        /// <summary>
        /// autoHint and autoInfo are shown only in automatic mode; RenderControls fills autoInfo
        /// with the start/stop thresholds and the current tank level.
        /// </summary>
        Border autoHint, autoInfo; TextBlock autoInfoTitle, autoInfoText, autoInfoWarn;

        /// <summary>
        /// Depot counterpart of the well mimic fields; depotMimicKey is reset to empty whenever the
        /// depot shell is built.
        /// </summary>
        DepotMimic depotMimic; string depotMimicKey = "";
        BigTile dIn, dOut, dTot, dAku;
        Sensor sSam, sTasma, sKlorD, sKapiD;
        TextBlock samHint, dozajState, programText;
        Button bDozOto, bDozMan, bDozAc, bDozKapat;
        /// <summary>
        /// Row holding the manual open/close dosing buttons; visible only while the dosing mode is
        /// "manuel".
        /// </summary>
        Grid dozManualRow;

        /// <summary>
        /// note is created by ControlCard and unitsPanel by ConnCard; both builders call these, so
        /// the fields exist on either screen.
        /// </summary>
        TextBlock note; StackPanel unitsPanel;

        public DevicePage()
        {
            InitializeComponent();
            // Responsive returns early until Host has set main and side, so size changes before
            // the shell exists are ignored.
            SizeChanged += (_, e) => Responsive(e.NewSize.Width);
        }

        /// <summary>
        /// Decides which shell is built and which render and control branch runs; any Bolum other
        /// than "depo" is treated as a well.
        /// </summary>
        bool IsDepo => r.Bolum == "depo";

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // A missing or wrongly typed navigation parameter falls back to a default well
            // reference, so the page always has a device to load.
            r = e.Parameter is DeviceRef dr ? dr : new DeviceRef(null, 0, "kuyu", true);
            // The builders replace the HeroHost and ViewHost contents, so navigating again
            // rebuilds the shell for the new device type.
            if (IsDepo) BuildDepo(); else BuildKuyu();
            // ActualWidth can be 0 before the first layout pass; Responsive then keeps the
            // side-by-side layout until SizeChanged reports a real width.
            Responsive(ActualWidth);
            // A new timer per navigation; the previous one was stopped in OnNavigatedFrom.
            timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (_, _) => OnTick();
            timer.Start();
            // Loads at once instead of waiting for the first poll interval; the task is discarded
            // because LoadAsync catches its own exceptions.
            _ = LoadAsync();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Stops polling while the page is not shown; a later OnNavigatedTo creates a fresh
            // timer.
            timer?.Stop();
        }

        /// <summary>Her saniye sayar; yoklama süresi dolunca veriyi yeniden yükler
        /// (demo modda her saniye).</summary>
        void OnTick()
        {
            tick++;
            bool demo = r.DemoSlot || App.Hub.IsDemoMode;
            // Interval in seconds: 1 in demo (per slot or for the whole hub), otherwise the
            // configured poll seconds but never below 3. Example: PollSeconds 10 reloads at ticks
            // 10, 20, 30; PollSeconds 1 is raised to 3.
            int every = demo ? 1 : Math.Max(3, AppSettings.PollSeconds);
            if (tick % every == 0) _ = LoadAsync();
        }

        async Task LoadAsync()
        {
            // Skips the call entirely while a load is still running; a later tick picks up newer
            // data.
            if (loading) return;
            loading = true;
            try
            {
                // On failure snap keeps its previous value, so the screen keeps showing the last
                // snapshot, as the warning text says.
                snap = await App.Hub.GetDeviceAsync(r);
                Render();
            }
            catch (Exception ex)
            {
                // Only exceptions other than ApiException are written to the log; both kinds open
                // the warning bar with the exception message.
                if (ex is not ApiException) Log.Write("Cihaz sayfası hatası: " + ex);
                Show(InfoBarSeverity.Warning, "Canlı veri alınamadı",
                     ex.Message + " — son değerler gösteriliyor.");
            }
            finally { loading = false; }
        }

        void Show(InfoBarSeverity sev, string title, string msg)
        {
            // One shared InfoBar at the top of the page; each call overwrites the previous message
            // and reopens it.
            Flash.Severity = sev; Flash.Title = title; Flash.Message = msg; Flash.IsOpen = true;
        }

        // ------------------------------------------------------------ fabrika
        void Responsive(double width)
        {
            // Needs the shell placed by Host; before that there is nothing to arrange.
            if (main == null || side == null) return;
            // Width 0 means not yet measured and keeps two columns. Example: 1000 stacks the side
            // panel under the main content; 1180 and above put it in a fixed right column.
            bool stack = width > 0 && width < 1180;
            // Definitions are rebuilt on every call so switching modes never leaves a stale second
            // column or row. The main grid keeps its default row 0 and column 0 in both layouts.
            ViewHost.ColumnDefinitions.Clear(); ViewHost.RowDefinitions.Clear();
            ViewHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (stack)
            {
                ViewHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ViewHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(side, 0); Grid.SetRow(side, 1);
            }
            else
            {
                // Fixed side-column width, slightly wider on the depot screen.
                ViewHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IsDepo ? 390 : 372) });
                Grid.SetColumn(side, 1); Grid.SetRow(side, 0);
            }
        }

        void Host(UIElement mainContent, UIElement sideContent)
        {
            // Drops the previous shell's elements; main and side are replaced, so the next
            // Responsive call places the new ones.
            ViewHost.Children.Clear();
            main = new Grid(); main.Children.Add(mainContent);
            // The side content must be a StackPanel; ControlCard returns one, and any other type
            // would throw here.
            side = (StackPanel)sideContent;
            ViewHost.Children.Add(main);
            ViewHost.Children.Add(side);
        }

        /// <summary>Eşit sütunlu kartlar ızgarası.</summary>
        static Grid Columns(int n, params UIElement[] items)
        {
            var g = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
            for (int i = 0; i < n; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Rows needed to hold all items at n per row. Example: 6 items in 4 columns gives
            // ceil(1.5) = 2 rows.
            int rows = (int)Math.Ceiling(items.Length / (double)n);
            for (int i = 0; i < rows; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < items.Length; i++)
            {
                // Items fill left to right, then wrap: item i goes to column i % n and row i / n,
                // so with n = 4 item 5 lands at column 1, row 1.
                Grid.SetColumn((FrameworkElement)items[i], i % n); Grid.SetRow((FrameworkElement)items[i], i / n); g.Children.Add(items[i]);
            }
            return g;
        }

        /// <summary>
        /// Wraps content in a card with padding 16 under a section title with a glyph.
        /// </summary>
        static Border Group(string glyph, string title, UIElement content)
        {
            var sp = new StackPanel();
            sp.Children.Add(Ui.SectionTitle(glyph, title));
            sp.Children.Add(content);
            return Ui.Card(sp, 16);
        }

        /// <summary>Kontrol kartı içindeki grup: damga stili etiket üstte.</summary>
        StackPanel CtlGroup(string label, UIElement content)
        {
            var sp = new StackPanel { Spacing = 7 };
            sp.Children.Add(Ui.Label(Fmt.Upper(label)));
            sp.Children.Add(content);
            return sp;
        }

        static Border Hint(string text, string fg, string bg, string border, string glyph)
        {
            // Glyph plus wrapping text, capped at 310 wide so the hint wraps inside the side
            // column; all colours come from the caller.
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            sp.Children.Add(Ui.Icon(glyph,  12, fg));
            var tb = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Ui.B(fg), MaxWidth = 310 };
            sp.Children.Add(tb);
            return new Border
            {
                Child = sp,
                Padding = new Thickness(11, 9, 11, 9), CornerRadius = new CornerRadius(10),
                Background = Ui.B(bg), BorderBrush = Ui.B(border), BorderThickness = new Thickness(1),
            };
        }

        /// <summary>Bağlantı kartı — her iki ekranda da aynı yer.</summary>
        StackPanel ConnCard(StackPanel host)
        {
            // Stored on the page so RenderUnits can refill it on every load; it is recreated each
            // time a shell is built.
            unitsPanel = new StackPanel { Spacing = 8 };
            var sp = new StackPanel();
            sp.Children.Add(Ui.SectionTitle("\uE701", "Bağlantı"));
            sp.Children.Add(unitsPanel);
            // Appends the connection card below whatever the host already holds, so it follows the
            // control card that ControlCard placed first.
            host.Children.Add(Ui.Card(sp, 16));
            return host;
        }

        /// <summary>Kontrol kartı — gruplar üstte, bağlantı her ekranda altta.</summary>
        StackPanel ControlCard(params UIElement[] groups)
        {
            var sp = new StackPanel { Spacing = 14 };
            sp.Children.Add(Ui.SectionTitle("\uE713", "Kontrol"));
            foreach (var g in groups) sp.Children.Add(g);
            // Starts collapsed; RenderControls sets its text and shows it on every render.
            note = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Ui.B("#5A6B7D"), Visibility = Visibility.Collapsed };
            sp.Children.Add(note);
            // The card sits in an outer StackPanel so ConnCard can add the connection card beneath
            // it and Host receives a StackPanel.
            var outer = new StackPanel { Spacing = 14 };
            outer.Children.Add(Ui.Card(sp, 16));
            return outer;
        }

        // ============================================================ KUYU
        void BuildKuyu()
        {
            // Called without labels, so the banner gets the default three cells: operating mode,
            // sent command and last data.
            BuildBanner();
            var content = new StackPanel { Spacing = 12 };

            mimic = new WellMimic();
            // Cleared so the first RenderKuyu builds the mimic for the actual target tank.
            mimicKey = "";
            // The Viewbox scales the mimic uniformly to the card width, limited to 330 high.
            var schemaCard = Ui.Card(new Viewbox
            {
                Child = mimic.Root,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                MaxHeight = 330,
            }, 12);
            schemaCard.Background = Ui.Gradient(0, 0, 0, 1,
                (0, "#FFFFFF"), (1, "#F3F8FC"));
            content.Children.Add(schemaCard);

            kGuc = MakeBig("Güç", "\uE7E8", "#D97706");
            kAkim = MakeBig("Çıkış akımı", "\uE9E9", "#2563EB");
            kSebeke = MakeBig("Şebeke gerilimi", "\uE945", "#059669");
            kSic = MakeBig("İnv. sıcaklık", "\uE9CA", "#E11D48");
            kPreset = MakeBig("Hedef frekans", "\uE9D9", "#8B5CF6");
            kRpm = MakeBig("Devir", "\uE9F5", "#0891B2");
            // Six inverter tiles in one row; RenderKuyu hides this row whenever the snapshot
            // carries energy data.
            tilesInv = Columns(6, kGuc.Box, kAkim.Box, kSebeke.Box, kSic.Box, kPreset.Box, kRpm.Box);
            content.Children.Add(tilesInv);

            // İnverter ↔ Enerji: aynı satır; enerji sayacı varsa inverter kartları yerine enerji panosu.
            eKw = MakeBig("Anlık güç", "\uE7E8", "#D97706");
            eAmp = MakeBig("Motor akımı", "\uE9E9", "#2563EB");
            eVolt = MakeBig("Şebeke gerilimi", "\uE945", "#059669");
            ePf = MakeBig("Güç faktörü", "\uE9D2", "#7C3AED");
            eKwh = MakeBig("Toplam tüketim", "\uE81C", "#0891B2");
            eGlyph = Ui.Icon("\uE73E", 16, "#FFFFFF");
            eIc = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = Ui.B("#059669"), Child = eGlyph };
            eTitle = Ui.Text("—", 16, FontWeights.Black, "#0C1929");
            var eInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            eInfo.Children.Add(Ui.Text("ENERJİ DURUMU", 11, FontWeights.Bold, "#5A6B7D", 50));
            eInfo.Children.Add(eTitle);
            eInfo.Children.Add(Ui.Text("Analizi aç →", 12, FontWeights.SemiBold, "#0E7490"));
            var eGrid = new Grid { ColumnSpacing = 10 };
            eGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            eGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            eGrid.Children.Add(eIc);
            Grid.SetColumn(eInfo, 1);
            eGrid.Children.Add(eInfo);
            eBox = new Border
            {
                Child = eGrid, Padding = new Thickness(14, 12, 12, 10), CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1.5),
            };
            var eBoxGrid = Ui.Clickable(eBox); // tıklanabilir: enerji analizi sayfasına
            ToolTipService.SetToolTip(eBoxGrid, "Enerji analizini aç");
            // Navigates to the energy analysis page with a copy of the current reference whose
            // Bolum is "enerji".
            eBoxGrid.Tapped += (_, _) => App.MainWin?.Go("enerji", r with { Bolum = "enerji" });
            // Same six-column row as the inverter tiles, so swapping between them keeps the
            // layout; it starts hidden.
            tilesEnergy = Columns(6, eKw.Box, eAmp.Box, eVolt.Box, ePf.Box, eKwh.Box, eBoxGrid);
            tilesEnergy.Visibility = Visibility.Collapsed;
            content.Children.Add(tilesEnergy);

            sElek = MakeSensor("\uE945", "Elektrik");
            sKapiK = MakeSensor("\uE72E", "Kuyu kapısı");
            sDon = MakeSensor("\uE9CA", "Boru ısıtıcı");
            var sensCard = new StackPanel { Spacing = 10 };
            sensCard.Children.Add(Ui.SectionTitle("\uE9D9", "Sensörler"));
            sensCard.Children.Add(Columns(3, sElek.Box, sKapiK.Box, sDon.Box));

            // KvInto adds each measurement box to kvList and returns its value block, which
            // RenderKuyu updates.
            var kvList = new List<UIElement>();
            tSure = KvInto(kvList, "Çalışma süresi");
            tCiko = KvInto(kvList, "Çıkış voltajı");
            tBara = KvInto(kvList, "Bara voltajı");
            tPv = KvInto(kvList, "PV voltajı");
            var kvCard = new StackPanel { Spacing = 10 };
            kvCard.Children.Add(Ui.SectionTitle("\uE9F5", "Diğer ölçümler"));
            kvCard.Children.Add(Columns(4, kvList.ToArray()));
            var bottom = new Grid { ColumnSpacing = 12 };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Sensors take one share of the width and the other measurements 1.25 shares.
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            bottom.Children.Add(Ui.Card(sensCard, 14));
            var kvBorder = Ui.Card(kvCard, 14);
            Grid.SetColumn(kvBorder, 1);
            bottom.Children.Add(kvBorder);
            content.Children.Add(bottom);

            bSeviye = Ui.CtlButton("Otomatik");
            bSamandira = Ui.CtlButton("Şamandıra");
            bManuel = Ui.CtlButton("Manuel");
            bAc = Ui.CtlButton("Aç", "\uE768");
            bKapat = Ui.CtlButton("Kapat", "\uE71A");
            bReset = Ui.CtlButton("Reset", "\uE72C");
            bBoruAc = Ui.CtlButton("Aç");
            bBoruKapat = Ui.CtlButton("Kapat");
            autoHint = Hint("Otomatik modda pompayı sistem yönetir. Elle açmak / kapatmak için önce Manuel'e geçin.",
                            "#92400E", "#FFFBEB", "#FDE68A", "\uE946");
            // Mode switches are sent without confirmation; the pump and reset commands below ask
            // first through Cmd's confirm dialog.
            bSeviye.Click += (_, _) => Cmd("well_mode", "set_otomatik_seviye");
            bSamandira.Click += (_, _) => Cmd("well_mode", "set_otomatik_samandira");
            bManuel.Click += (_, _) => Cmd("well_mode", "set_manuel");
            // The Task returned by Cmd is discarded here; Cmd catches send failures itself and
            // reports them in the info bar.
            bAc.Click += (_, _) => Cmd("inverter", "inverter_ac", "Kuyu pompası AÇILSIN mı?\nKomut cihaza bir sonraki veri alışverişinde iletilir.");
            bKapat.Click += (_, _) => Cmd("inverter", "inverter_kapat", "Kuyu pompası KAPATILSIN mı?");
            bReset.Click += (_, _) => Cmd("inverter", "inverter_reset", "İnverter reset komutu gönderilsin mi?");
            bBoruAc.Click += (_, _) => Cmd("boru", "ac");
            bBoruKapat.Click += (_, _) => Cmd("boru", "kapat");

            var pumpGrp = CtlGroup("Pompa", Columns(3, bAc, bKapat, bReset));
            pumpGrp.Children.Add(autoHint);
            // Otomatik modda ne olacağı: eşikler + anlık depo seviyesi + ayar bağlantısı.
            autoInfoTitle = Ui.Text("", 14, FontWeights.Bold, "#0369A1");
            autoInfoTitle.TextWrapping = TextWrapping.Wrap;
            autoInfoText = Ui.Text("", 13, color: "#0C4A6E");
            autoInfoText.TextWrapping = TextWrapping.Wrap;
            autoInfoWarn = Ui.Text("", 12.5, FontWeights.SemiBold, "#B45309");
            autoInfoWarn.TextWrapping = TextWrapping.Wrap; autoInfoWarn.TextTrimming = TextTrimming.None;
            var autoInfoSetLink = new HyperlinkButton { Content = "Seviyeleri ayarla", Padding = new Thickness(0), FontSize = 12.5 };
            // Leads to the parameter page for the same device, where the thresholds shown in
            // autoInfo are set.
            autoInfoSetLink.Click += (_, _) => App.MainWin?.Go("param", r with { Bolum = "param" });
            var autoInfoBody = new StackPanel { Spacing = 3 };
            autoInfoBody.Children.Add(autoInfoTitle);
            autoInfoBody.Children.Add(autoInfoText);
            autoInfoBody.Children.Add(autoInfoWarn);
            autoInfoBody.Children.Add(autoInfoSetLink);
            autoInfo = new Border
            {
                Child = autoInfoBody,
                Background = Ui.B("#F0F9FF"), BorderBrush = Ui.B("#BAE6FD"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10, 12, 8), Margin = new Thickness(0, 8, 0, 0),
            };
            // Mode group first, then pump, then heater; the connection card follows below them.
            var modeGrp = CtlGroup("Çalışma modu", Columns(2, bSeviye, bManuel));
            modeGrp.Children.Add(autoInfo);
            var boruGrp = CtlGroup("Donma önleyici (boru ısıtıcı)", Columns(2, bBoruAc, bBoruKapat));
            var ctl = ControlCard(modeGrp, pumpGrp, boruGrp);
            ConnCard(ctl);

            // Host runs last: it places the finished main and side content so the next Responsive
            // call can arrange them.
            Host(content, ctl);
        }

        /// <summary>Pankart — etiket/değer hücreleri kurulur.</summary>
        void BuildBanner(params string[] labels)
        {
            // Rebuilds the banner from scratch; the cell and separator lists are cleared so they
            // match only the new cells.
            HeroHost.Children.Clear(); bannerCells.Clear(); bannerSeps.Clear(); causeKey = "?";
            bannerGlyph = Ui.Icon("\uE768",  22, "#FFFFFF");
            bannerIcon = new Border
            {
                Width = 54, Height = 54, CornerRadius = new CornerRadius(27),
                Background = Ui.B("#94A3B8"), Child = bannerGlyph,
            };
            bannerTitle = Ui.Text("—", 26, FontWeights.Black, "#0C1929", 40);
            bannerDetail = Ui.Text("", 14, FontWeights.SemiBold, "#5A6B7D");
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            left.Children.Add(bannerTitle);
            left.Children.Add(bannerDetail);

            var cells = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22, VerticalAlignment = VerticalAlignment.Center };
            // Without arguments the well labels are used; the depot screen passes its own three.
            foreach (var lbl in labels.Length > 0 ? labels : new[] { "ÇALIŞMA MODU", "GÖNDERİLEN KOMUT", "SON VERİ" })
            {
                // A separator goes before every cell except the first, so n cells get n - 1
                // separators.
                if (cells.Children.Count > 0)
                {
                    var sep = new Border { Width = 1, Height = 38, Background = Ui.B("#D5DEE8"), VerticalAlignment = VerticalAlignment.Center };
                    bannerSeps.Add(sep); cells.Children.Add(sep);
                }
                var l = Ui.Text(lbl, 10.5, FontWeights.Bold, "#5A6B7D", 60);
                var v = Ui.Text("—", 17, FontWeights.Bold, "#0C1929");
                var col = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                col.Children.Add(l); col.Children.Add(v);
                cells.Children.Add(col);
                // The list order equals the label order, which SetBanner relies on when filling
                // values by index.
                bannerCells.Add((l, v));
            }

            var bg = new Grid { ColumnSpacing = 16 };
            bg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bg.Children.Add(bannerIcon);
            Grid.SetColumn(left, 1); bg.Children.Add(left);
            Grid.SetColumn(cells, 2); bg.Children.Add(cells);
            banner = new Border
            {
                Child = bg, Padding = new Thickness(16, 12, 24, 12), CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1.5),
            };

            // Neden kutusu (pankartın altı).
            causeList = new StackPanel { Spacing = 10 };
            // Hidden until RenderCauses has at least one cause to show.
            causeBox = new Border
            {
                Child = causeList, Padding = new Thickness(18, 14, 18, 16), CornerRadius = new CornerRadius(16),
                Background = Ui.B("#FEF2F2"), BorderBrush = Ui.B("#FCA5A5"), BorderThickness = new Thickness(1.5),
                Visibility = Visibility.Collapsed,
            };
            var stack = new StackPanel { Spacing = 10 };
            stack.Children.Add(banner);
            stack.Children.Add(causeBox);
            HeroHost.Children.Add(stack);
        }

        void RenderCauses(List<EnergyFinding> causes, bool hasEnergy)
        {
            // Key built from each finding's title and text and whether energy data is there (it
            // decides the link); advice is not part of it, so a change in advice alone does not
            // rebuild the rows.
            string key = string.Join("|", causes.Select(c => c.Title + c.Text)) + "|" + hasEnergy;
            if (key == causeKey) return; // veri değişmedi — yeniden kurma
            causeKey = key;
            causeList.Children.Clear();
            // An empty list hides the box; a later non-empty list shows it again.
            causeBox.Visibility = causes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (causes.Count == 0) return;

            var topRow = new Grid();
            var hdr = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            hdr.Children.Add(Ui.Icon("\uE7BA",  15, "#DC2626"));
            hdr.Children.Add(Ui.Text("SORUNUN NEDENİ", 12.5, FontWeights.Black, "#B91C1C", 80));
            topRow.Children.Add(hdr);
            // The link to the energy page appears only when the snapshot has energy data.
            if (hasEnergy)
            {
                var linkBtn = Ui.ActionButton("Enerji analizini aç", "\uE945", accent: false);
                linkBtn.HorizontalAlignment = HorizontalAlignment.Right;
                linkBtn.Click += (_, _) => App.MainWin?.Go("enerji", r with { Bolum = "enerji" });
                topRow.Children.Add(linkBtn);
            }
            causeList.Children.Add(topRow);

            foreach (var f in causes)
            {
                var row = new StackPanel { Spacing = 3 };
                row.Children.Add(Ui.Text(f.Title, 17, FontWeights.Bold, "#991B1B"));
                var body = Ui.Text(f.Text, 14, color: "#3F1D1D");
                body.TextWrapping = TextWrapping.Wrap; body.TextTrimming = TextTrimming.None;
                row.Children.Add(body);
                // The "what to do" line is added only when the advice is non-empty.
                if (f.Advice != "")
                {
                    var act = Ui.Text("Ne yapmalı: " + f.Advice, 14, FontWeights.SemiBold, "#0E7490");
                    act.TextWrapping = TextWrapping.Wrap; act.TextTrimming = TextTrimming.None;
                    row.Children.Add(act);
                }
                causeList.Children.Add(row);
            }
        }

        // -------------------------------------------------- kuyu: kutular
        static BigTile MakeBig(string label, string glyph, string color, string? asset = null)
        {
            // Label and icon on top, large value with unit beneath; the value starts as "—" and
            // the unit empty until SetBig or SetBigText fills them.
            var t = new BigTile
            {
                Label = Ui.Text(Fmt.Upper(label), 11, FontWeights.Bold, "#5A6B7D", 50),
                Value = Ui.Text("—", 32, FontWeights.Bold, "#0C1929"),
                Unit = Ui.Text("", 15, FontWeights.SemiBold, "#5A6B7D"),
            };
            t.Label.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;
            t.Unit.VerticalAlignment = VerticalAlignment.Bottom; t.Unit.Margin = new Thickness(5, 0, 0, 5);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(t.Value); row.Children.Add(t.Unit);
            // Başlık satırı: etiket solda, renkli ikon kutusu sağda (görsel varsa görsel).
            var labelGrid = new Grid { ColumnSpacing = 6 };
            labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            t.Label.VerticalAlignment = VerticalAlignment.Center;
            labelGrid.Children.Add(t.Label);
            // An image asset, when given, replaces the glyph and gets padding 3 inside the 30×30
            // box; otherwise the glyph is drawn in the tile colour.
            var iconHost = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(9),
                Background = Ui.B(color, 0.12),
                Padding = new Thickness(asset == null ? 0 : 3),
                Child = asset != null
                    ? new Image { Source = Ui.Img(asset), Stretch = Stretch.Uniform }
                    : Ui.Icon(glyph,  14, color),
            };
            Grid.SetColumn(iconHost, 1);
            labelGrid.Children.Add(iconHost);
            var sp = new StackPanel { Spacing = 4 };
            sp.Children.Add(labelGrid);
            sp.Children.Add(row);
            t.Box = new Border
            {
                Child = sp, Padding = new Thickness(14, 12, 12, 10), CornerRadius = new CornerRadius(16),
                Background = Ui.B("#FFFFFF"), BorderBrush = Ui.B("#DFE9F2"), BorderThickness = new Thickness(1),
            };
            return t;
        }

        /// <param name="alert">Boş değilse kart kırmızı uyarı görünümüne geçer (çevrimdışı değilken).</param>
        static void SetBig(BigTile t, double? v, int dec, string unit, bool gray, string? alert = null)
        {
            // Formats with dec decimals using Fmt.TR; a null value shows "—" and clears the unit.
            t.Value.Text = v is { } n ? n.ToString("N" + dec, Fmt.TR) : "—";
            t.Unit.Text = v is null ? "" : unit;
            // The alert look applies only when an alert string is passed and the tile is not
            // grayed, so offline always wins. Example: a temperature of 80 with alert "sıcak"
            // takes the red look while online but only grayed text when offline.
            bool red = alert != null && !gray;
            t.Value.Foreground = Ui.B(gray ? "#94A3B8" : red ? "#FFFFFF" : "#0C1929");
            t.Unit.Foreground = Ui.B(red ? "#E6FFFFFF" : "#5A6B7D");
            t.Label.Foreground = Ui.B(red ? "#E6FFFFFF" : "#5A6B7D");
            t.Box.Background = Ui.B(red ? "#DC2626" : "#FFFFFF");
            t.Box.BorderBrush = Ui.B(red ? "#DC2626" : "#DFE9F2");
        }

        static Sensor MakeSensor(string glyph, string label)
        {
            // Round icon at left, label and value stacked at right; the colours are applied later
            // by SetSensor.
            var s = new Sensor
            {
                Glyph = Ui.Icon(glyph,  15, "#FFFFFF"),
                Label = Ui.Text(Fmt.Upper(label), 10.5, FontWeights.Bold, "#5A6B7D", 40),
                Value = Ui.Text("—", 17, FontWeights.Bold, "#0C1929"),
            };
            s.Label.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;
            s.Ic = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = Ui.B("#CBD5E1"), Child = s.Glyph };
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(s.Label); col.Children.Add(s.Value);
            var g = new Grid { ColumnSpacing = 10 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(s.Ic);
            Grid.SetColumn(col, 1); g.Children.Add(col);
            s.Box = new Border
            {
                Child = g, Padding = new Thickness(10, 9, 10, 9),
                CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            };
            return s;
        }

        static void SetSensor(Sensor s, string tone, string text)
        {
            // The tone picks box, border, icon, value and label colours: "ok", "bad" and "idle"
            // have their own sets, and any other tone, such as "off", falls to the default grayed
            // set.
            s.Value.Text = text;
            (string bg, string border, string ic, string value, string label) = tone switch
            {
                "ok" => ("#F0FDF4", "#BBF7D0", "#059669", "#047857", "#5A6B7D"),
                "bad" => ("#DC2626", "#DC2626", "#33FFFFFF", "#FFFFFF", "#E6FFFFFF"),
                "idle" => ("#F8FAFC", "#E2E8F0", "#94A3B8", "#0C1929", "#5A6B7D"),
                _ => ("#F8FAFC", "#E2E8F0", "#CBD5E1", "#94A3B8", "#5A6B7D"),
            };
            s.Box.Background = Ui.B(bg); s.Box.BorderBrush = Ui.B(border);
            s.Ic.Background = Ui.B(ic); s.Value.Foreground = Ui.B(value); s.Label.Foreground = Ui.B(label);
        }

        static TextBlock KvInto(List<UIElement> list, string label)
        {
            // Adds a labelled box to the list and hands back only its value block, the part that
            // changes on render.
            var v = Ui.Text("—", 18, FontWeights.Bold, "#0C1929");
            var sp = new StackPanel { Spacing = 1 };
            sp.Children.Add(Ui.Text(label, 12, FontWeights.SemiBold, "#5A6B7D"));
            sp.Children.Add(v);
            list.Add(new Border
            {
                Child = sp, Padding = new Thickness(12, 7, 12, 8), CornerRadius = new CornerRadius(12),
                Background = Ui.B("#F6F9FC"), BorderBrush = Ui.B("#E6EEF5"), BorderThickness = new Thickness(1),
            });
            return v;
        }

        // ============================================================ DEPO
        void BuildDepo()
        {
            // Depot banner cells: level, chlorine tank and last data, filled by index through
            // SetBanner.
            BuildBanner("SEVİYE", "KLOR TANKI", "SON VERİ");
            var content = new StackPanel { Spacing = 12 };

            depotMimic = new DepotMimic();
            // Cleared so the first depot render rebuilds the mimic.
            depotMimicKey = "";
            var schemaCard = Ui.Card(new Viewbox
            {
                Child = depotMimic.Root,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                MaxHeight = 360,
            }, 12);
            schemaCard.Background = Ui.Gradient(0, 0, 0, 1,
                (0, "#FFFFFF"), (1, "#EEF4F9"));
            content.Children.Add(schemaCard);

            // The flow tiles use image assets, so their glyph argument is empty.
            dIn = MakeBig("Giriş debisi", "", "#0891B2", "pompa.png");
            dOut = MakeBig("Çıkış · son periyot", "", "#2563EB", "debimetre.png");
            dTot = MakeBig("Toplam çıkan su", "\uE81C", "#8B5CF6");
            dAku = MakeBig("Akü voltajı", "\uE945", "#059669");
            content.Children.Add(Columns(4, dIn.Box, dOut.Box, dTot.Box, dAku.Box));

            sSam = MakeSensor("\uE9D9", "Şamandıra");
            sTasma = MakeSensor("\uE7BA", "Taşma");
            sKlorD = MakeSensor("\uE9CA", "Klor tankı");
            sKapiD = MakeSensor("\uE72E", "Depo kapısı");
            samHint = new TextBlock { FontSize = 12.5, Foreground = Ui.B("#5A6B7D"), TextWrapping = TextWrapping.Wrap };
            var sensCard = new StackPanel { Spacing = 10 };
            sensCard.Children.Add(Ui.SectionTitle("\uE9D9", "Sensörler"));
            sensCard.Children.Add(Columns(3, sTasma.Box, sKlorD.Box, sKapiD.Box));
            content.Children.Add(Ui.Card(sensCard, 14));

            // Depo kontrol paneli — klor dozaj pompası.
            dozajState = Ui.Text("—", 12.5, FontWeights.Bold, "#0E7490");
            bDozOto = Ui.CtlButton("Otomatik");
            bDozMan = Ui.CtlButton("Manuel");
            bDozAc = Ui.CtlButton("Aç");
            bDozKapat = Ui.CtlButton("Kapat");
            programText = new TextBlock { FontSize = 12.5, Foreground = Ui.B("#5A6B7D"), TextWrapping = TextWrapping.Wrap };
            // Dosing commands are sent without a confirmation dialog.
            bDozOto.Click += (_, _) => Cmd("dozaj", "set_otomatik");
            bDozMan.Click += (_, _) => Cmd("dozaj", "set_manuel");
            bDozAc.Click += (_, _) => Cmd("dozaj", "manuel_ac");
            bDozKapat.Click += (_, _) => Cmd("dozaj", "manuel_kapat");
            // Başlık + durum etiketi aynı satırda (sağa dayalı).
            StackPanel Titled(string label, TextBlock state, UIElement content)
            {
                var head = new Grid();
                head.Children.Add(Ui.Label(Fmt.Upper(label)));
                // The state text is right-aligned in the same grid cell as the left-aligned label,
                // putting both on one line.
                state.HorizontalAlignment = HorizontalAlignment.Right;
                head.Children.Add(state);
                var sp = new StackPanel { Spacing = 7 };
                sp.Children.Add(head);
                sp.Children.Add(content);
                return sp;
            }
            // Manual open/close row; RenderControls shows it only in manual dosing mode.
            dozManualRow = Columns(2, bDozAc, bDozKapat);
            var pumpGrp = Titled("Klor dozaj pompası", dozajState, Columns(2, bDozOto, bDozMan));
            pumpGrp.Children.Add(dozManualRow);
            pumpGrp.Children.Add(programText);
            var ctl = ControlCard(pumpGrp);
            ConnCard(ctl);

            Host(content, ctl);
        }

        // ---------------------------------------------------------- çiz
        void Render()
        {
            // Nothing to draw until the first successful load.
            if (snap == null) return;
            var S = snap; var l = S.Live;
            // The main window's device bar is updated only when name, code, section or demo flag
            // change, not on every poll.
            string key = S.Device.Name + "|" + S.Device.Code + "|" + r.Bolum + "|" + S.IsDemo;
            if (key != barKey)
            {
                barKey = key;
                App.MainWin?.ShowDeviceBar(S.Device, r, S.IsDemo);
            }
            if (IsDepo) RenderDepo(l); else RenderKuyu(l);
            // Controls and connection units are refreshed on every render for both device types.
            RenderControls();
            RenderUnits(l);
        }

        void RenderKuyu(CanliData l)
        {
            var S = snap!;
            // Demo snapshots count as online regardless of the live well flag.
            bool online = S.IsDemo || l.WellOnline;
            // Alert is raised only when online, so a fault flag on stale data does not raise it.
            bool alert = online && (l.FaultActive || l.AcilStop);
            // Looks up this well's slot in the hub's system list; no system, or a negative or
            // out-of-range slot, gives null.
            var slot = App.Hub.Sistem is { } sis && r.Slot >= 0 && r.Slot < sis.Kuyular.Count ? sis.Kuyular[r.Slot] : null;
            // A null slot is treated as feeding the main tank.
            bool toMain = slot == null || slot.AnaDepo;
            // The main tank name falls back to "Ana Depo" when the depot name is empty; otherwise
            // the slot's target is used, or "Bağlı depo" when that is null.
            string targetName = toMain
                ? (App.Hub.Sistem?.Depo.Ad is { Length: > 0 } n ? n : "Ana Depo")
                : (slot?.Hedef ?? "Bağlı depo");
            string mk = targetName + "|" + toMain;
            // Rebuilds the mimic only when the target or its kind changes; otherwise Update just
            // refreshes the values.
            if (mk != mimicKey) { mimicKey = mk; mimic.Build(targetName, toMain); }
            var tank = App.Hub.Sistem?.Depo;
            // Tank level is passed only for the main tank and only when it is online or in demo;
            // otherwise null.
            double? level = toMain && tank != null && (tank.Online || tank.Demo) ? tank.Seviye : null;
            mimic.Update(new WellMimicState(online, l.Running, alert,
                l.WellKnown ? l.Well : null, l.Freq, l.PompaDebi, l.WellDebimetreL, level, toMain));

            // Tone and texts are chosen in priority order: offline, then emergency stop or fault,
            // then running, then stopped, where manual mode gets its own tone.
            string wTone; string wIcon; string wHead; string wDetail;
            if (!online) { wTone = "off"; wIcon = "\uE701"; wHead = "ÇEVRİMDIŞI"; wDetail = "Cihazdan veri gelmiyor — aşağıdaki değerler son alınan veridir."; }
            else if (alert) { wTone = "fault"; wIcon = "\uE7BA"; wHead = l.AcilStop ? "ACİL STOP" : "ARIZA"; wDetail = l.AcilStop ? "Kuyu pompası durduruldu." : l.FaultLabel + (l.FaultDetail != "" ? " — " + l.FaultDetail : ""); }
            else if (l.Running) { wTone = "run"; wIcon = "\uE768"; wHead = "ÇALIŞIYOR"; wDetail = StoryLine(l); }
            else { wTone = S.Ctl.IsManuel ? "manual" : "stop"; wIcon = "\uE769"; wHead = S.Ctl.IsManuel ? "DURDU · MANUEL" : "BEKLEMEDE"; wDetail = StoryLine(l); }

            // Causes are collected in order: emergency stop, inverter fault, power loss, then
            // energy findings.
            var causes = new List<EnergyFinding>();
            if (online && l.AcilStop)
                causes.Add(new EnergyFinding("bad", "Acil stop basılı",
                    "Kuyu pompası acil stop butonuyla durduruldu.",
                    "Panodaki acil stop butonunu bırakıp pompayı yeniden başlatın."));
            if (online && l.FaultActive)
                causes.Add(new EnergyFinding("bad", "İnverter arızası: " + l.FaultLabel,
                    l.FaultDetail != "" ? l.FaultDetail : "Pompa sürücüsü arıza bildirdi.",
                    "Kontrol kartındaki Reset ile deneyin; tekrarlarsa servis çağırın."));
            if (online && l.ElektrikKnown && l.ElektrikGitti)
                causes.Add(new EnergyFinding("bad", "Elektrik yok", "Şebeke gerilimi yok; pompa çalışamaz.",
                             "Pano sigortalarını ve şebekeyi kontrol edin."));
            var held = S.Energy;
            // Only findings with tone "bad" are added, skipping any whose title is already listed,
            // so a power-loss cause is not repeated.
            if (online && held != null)
                causes.AddRange(EnergyAnalysis.Analyze(held)
                    .Where(f => f.Tone == "bad" && causes.All(c => c.Title != f.Title)));

            // Arıza yokken enerji analizi sorun bulduysa pankart enerji sorununu gösterir.
            if (online && !alert && causes.Count > 0)
            {
                wTone = "fault"; wIcon = "\uE7BA";
                // The heading depends on the first cause: "Elektrik yok" gives the power heading,
                // anything else the energy heading. Example: online, no fault, power lost while
                // running gives detail "Elektrik yok · pompa çalışıyor".
                wHead = causes[0].Title == "Elektrik yok" ? "ELEKTRİK YOK" : "ENERJİ SORUNU";
                wDetail = causes[0].Title + (l.Running ? " · pompa çalışıyor" : "");
            }

            RenderCauses(causes, held != null);

            // The last-data cell uses the first unit whose type starts with "KY": its relative
            // time when set, else its absolute label; with no such unit, the live Ky1Label. Demo
            // shows a fixed text.
            var unit = l.Units.FirstOrDefault(u => u.Tip.StartsWith("KY", StringComparison.OrdinalIgnoreCase));
            string lastLabel = unit == null ? l.Ky1Label : unit.LastRel != "" ? unit.LastRel : unit.LastLabel;
            SetBanner(wTone, wIcon, wHead, wDetail, l.ModLabel, l.KomutLabel, S.IsDemo ? "Demo · canlı" : lastLabel);

            // Offline grays every value instead of hiding it, so the last known data stays
            // readable.
            bool gray = !online;
            SetBig(kPreset, l.Preset, 1, "Hz", gray);
            SetBig(kRpm, l.Rpm, 0, "rpm", gray);
            SetBig(kGuc, l.Guc, 1, "kW", gray);
            SetBig(kAkim, l.Cikoa, 1, "A", gray);
            SetBig(kSebeke, l.Sebeke, 0, "V", gray);
            // Inverter temperature above 75 switches the tile to the alert look.
            SetBig(kSic, l.Sicaklik, 0, "°C", gray, l.Sicaklik is > 75 ? "sıcak" : null);

            // Enerji panosu — enerji varsa göster, yoksa inverter kartları
            var e = S.Energy;
            // Exactly one of the two tile rows is visible: energy data replaces the inverter
            // tiles.
            tilesInv.Visibility = e == null ? Visibility.Visible : Visibility.Collapsed;
            tilesEnergy.Visibility = e == null ? Visibility.Collapsed : Visibility.Visible;
            if (e != null)
            {
                SetBig(eKw, e.Kw, 0, "kW", gray);
                SetBig(eAmp, e.IAvg, 1, "A", gray);
                // Phase voltage outside 207 to 253 takes the alert look while online. Example: 200
                // or 260 is flagged, 230 is not.
                SetBig(eVolt, e.VPhase, 0, "V", gray, !gray && (e.VPhase is < 207 or > 253) ? "x" : null);
                // Power factor is shown only while the energy data reports running; otherwise the
                // tile shows "—".
                SetBig(ePf, e.Running ? e.PfTot : null, 2, "", gray);
                SetBig(eKwh, e.Kwh, 0, "kWh", gray);

                // Overall verdict from the same analysis; offline overrides it with "off" and an
                // offline heading.
                var (verdict, vHead, _) = EnergyAnalysis.Overall(e, EnergyAnalysis.Analyze(e));
                if (gray) { verdict = "off"; vHead = "ÇEVRİMDIŞI"; }
                string bg = "#F0FDF4", bc = "#86EFAC", ic = "#059669", ig = "\uE73E", hc = "#047857";
                // The start values are the "ok" set; "warn" and "bad" replace them, and any other
                // verdict, including "off", gets the grayed set.
                switch (verdict)
                {
                    case "ok": break;
                    case "warn": bg = "#FFFBEB"; bc = "#FCD34D"; ic = "#D97706"; ig = "\uE7BA"; hc = "#B45309"; break;
                    case "bad": bg = "#FEF2F2"; bc = "#FCA5A5"; ic = "#DC2626"; ig = "\uE7BA"; hc = "#B91C1C"; break;
                    default: bg = "#F8FAFC"; bc = "#E2E8F0"; ic = "#94A3B8"; ig = "\uE701"; hc = "#475569"; break;
                }
                eBox.Background = Ui.B(bg); eBox.BorderBrush = Ui.B(bc);
                eIc.Background = Ui.B(ic); eGlyph.Glyph = ig;
                eTitle.Text = verdict == "ok" ? "NORMAL" : vHead;
                eTitle.Foreground = Ui.B(hc);
            }

            // Unknown or offline gives the grayed tone and known power loss gives "bad"; the text
            // still reports the last known state when offline.
            SetSensor(sElek, !l.ElektrikKnown || gray ? "off"
                : l.ElektrikGitti ? "bad" : "ok", l.ElektrikKnown ? (l.ElektrikGitti ? "Yok" : "Var") : "Bilinmiyor");
            SetSensor(sKapiK, !l.KuyuKapiAcik.HasValue || gray ? "off"
                : l.KuyuKapiAcik.Value ? "bad" : "ok", l.KuyuKapiAcik.HasValue ? (l.KuyuKapiAcik.Value ? "Açık" : "Kapalı") : "Bilinmiyor");
            // The heater sensor separates only true from everything else, so null also reads as
            // off.
            SetSensor(sDon, gray ? "off" : l.BoruIsitici == true ? "ok" : "idle", l.BoruIsitici == true ? "Çalışıyor" : "Kapalı");
            // The four extra measurements are formatted by Fmt and grayed when offline.
            foreach (var (tb, val) in new[] { (tSure, Fmt.Sure(l.CalismaSuresi)), (tCiko, Fmt.Unit(l.Ciko, 0, "V")), (tBara, Fmt.Unit(l.Bara, 0, "V")), (tPv, Fmt.Unit(l.Pv, 0, "V")) })
            {
                tb.Text = val;
                tb.Foreground = Ui.B(gray ? "#94A3B8" : "#0C1929");
            }
        }

        void RenderDepo(CanliData l)
        {
            var S = snap!;
            // Demo snapshots count as online regardless of the live depot flag.
            bool online = S.IsDemo || l.DepotOnline, gray = !online;
            // "Normal" and an empty value (not reported) are the only readings that are no alarm.
            bool tasma = l.Tasma is not ("" or "Normal");
            string name = S.Device.Name is { Length: > 0 } n ? n : "Ana Depo";
            if (name != depotMimicKey) { depotMimicKey = name; depotMimic.Build(name); }
            // Inflow comes from the system data: the running, online wells that feed the main
            // depot. Without system data it is unknown.
            var feeders = App.Hub.Sistem?.Kuyular.Where(k => k.AnaDepo && k.Online && k.Calisiyor).ToList();
            double? inflow = feeders?.Sum(k => k.Debi ?? 0);
            string from = feeders == null ? "—" : feeders.Count == 0 ? "Çalışan kuyu yok" : string.Join(" + ", feeders.Select(k => k.Ad));
            double? level = l.TankKnown ? l.Tank : null;
            double? outP = l.DepotOutKnown ? l.DepotOutPeriod : null, outT = l.DepotOutKnown ? l.DepotOutTotal : null;
            depotMimic.Update(new DepotMimicState(online, level, inflow ?? 0, from, l.VanaOpen, outP, outT,
                l.KlorBitti, S.Ctl.DozajRunning == true, l.DepotKapiAcik, tasma, l.DepotFlow, l.DepotTotalM3));

            // Tone in priority order: offline, overflow or chlorine out, open door, then normal.
            string dTone, dIcon, dHead, dDetail;
            if (!online) { dTone = "off"; dIcon = "\uE701"; dHead = "ÇEVRİMDIŞI"; dDetail = "Cihazdan veri gelmiyor — aşağıdaki değerler son alınan veridir."; }
            else if (tasma) { dTone = "fault"; dIcon = "\uE7BA"; dHead = "TAŞMA"; dDetail = "Taşma sensörü: " + l.Tasma; }
            else if (l.KlorBitti == true) { dTone = "fault"; dIcon = "\uE7BA"; dHead = "KLOR BİTTİ"; dDetail = "Klor tankı boş — dozaj yapılamıyor."; }
            else if (l.DepotKapiAcik == true) { dTone = "manual"; dIcon = "\uE72E"; dHead = "KAPI AÇIK"; dDetail = "Depo kapısı açık."; }
            else { dTone = "run"; dIcon = "\uE73E"; dHead = "NORMAL"; dDetail = "Çıkış vanası " + (l.VanaOpen ? "açık" : "kapalı"); }
            // The last-data cell follows the well screen: the first "DP" unit's relative time, else
            // its absolute label, else the live Dp1Label; demo shows a fixed text.
            var unit = l.Units.FirstOrDefault(u => u.Tip.StartsWith("DP", StringComparison.OrdinalIgnoreCase));
            string lastLabel = unit == null ? l.Dp1Label : unit.LastRel != "" ? unit.LastRel : unit.LastLabel;
            string klor = l.KlorBitti is null ? "" : l.KlorBitti == true ? "Bitti" : "Var";
            SetBanner(dTone, dIcon, dHead, dDetail, l.TankKnown ? l.TankLabel : "", klor, S.IsDemo ? "Demo · canlı" : lastLabel);

            SetBig(dIn, inflow, 1, "m³/h", gray);
            SetBig(dOut, outP, 0, "L", gray);
            // The network meter's m³ total is preferred; the flowmeter's litres are the fallback.
            SetBig(dTot, l.DepotTotalM3 ?? outT / 1000, 0, "m³", gray);
            // "12,6 V" is split into the value and its unit; any other label is shown as it is.
            string aku = l.DepotAkuLabel; bool volt = aku.EndsWith(" V");
            SetBigText(dAku, aku == "" ? "—" : volt ? aku[..^2] : aku, volt ? "V" : "", gray);

            // Unknown or offline gives the grayed tone; the text still reports the last known state.
            SetSensor(sTasma, l.Tasma == "" || gray ? "off" : tasma ? "bad" : "ok", l.Tasma != "" ? l.Tasma : "Bilinmiyor");
            SetSensor(sKlorD, klor == "" || gray ? "off" : l.KlorBitti == true ? "bad" : "ok", klor != "" ? klor : "Bilinmiyor");
            SetSensor(sKapiD, !l.DepotKapiAcik.HasValue || gray ? "off"
                : l.DepotKapiAcik.Value ? "bad" : "ok", l.DepotKapiAcik.HasValue ? (l.DepotKapiAcik.Value ? "Açık" : "Kapalı") : "Bilinmiyor");
        }

        /// <summary>Durum satırı metni: hikâye başlığı ve detayı (tekrarsız);
        /// ikisi de boşsa mod etiketi.</summary>
        static string StoryLine(CanliData l)
        {
            // Blank parts are dropped and an identical title and detail collapse to one. Example:
            // "A" and "B" gives "A · B", "A" and "A" gives "A", and both blank falls back to the
            // mode label.
            var parts = new[] { l.StoryTitle, l.StoryDetail }
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            return parts.Count > 0 ? string.Join(" · ", parts) : l.ModLabel;
        }

        /// <summary>Pankart yayını. <paramref name="vals"/> etiket sırasıyla.</summary>
        void SetBanner(string tone, string glyph, string title, string detail, params string[] vals)
        {
            (string a, string b, string border, string ic, string titleFg, string head, string value, (string lbl, string border2) sep) = tone switch
            {
                "run" => ("#DCFCE7", "#FFFFFF", "#86EFAC", "#059669", "#047857", "#5A6B7D", "#0C1929", ("#5A6B7D", "#D5DEE8")),
                "manual" => ("#FEF3C7", "#FFFFFF", "#FCD34D", "#D97706", "#B45309", "#5A6B7D", "#0C1929", ("#5A6B7D", "#D5DEE8")),
                "fault" => ("#DC2626", "#B91C1C", "#DC2626", "#33FFFFFF", "#FFFFFF", "#F2FFFFFF", "#FFFFFF", ("#D9FFFFFF", "#59FFFFFF")),
                "off" => ("#E8EDF3", "#F8FAFC", "#CBD5E1", "#94A3B8", "#475569", "#5A6B7D", "#475569", ("#5A6B7D", "#D5DEE8")),
                _ => ("#EEF2F6", "#FFFFFF", "#D5DEE8", "#64748B", "#0C1929", "#5A6B7D", "#0C1929", ("#5A6B7D", "#D5DEE8")),
            };
            // Unknown tones such as "stop" use the default colour set. The background is a
            // horizontal gradient from the tone's first colour to its second, reached at three
            // quarters of the width.
            banner.Background = Ui.Gradient(0, 0, 1, 0, (0, a), (0.75, b));
            banner.BorderBrush = Ui.B(border);
            bannerIcon.Background = Ui.B(ic); bannerGlyph.Glyph = glyph;
            bannerTitle.Text = title; bannerTitle.Foreground = Ui.B(titleFg);
            bannerDetail.Text = detail; bannerDetail.Foreground = Ui.B(head);
            for (int i = 0; i < bannerCells.Count; i++)
            {
                // Values match cells by index; a missing or empty value shows "—". Example: two
                // values for three cells leaves the third as "—".
                bannerCells[i].Val.Text = i < vals.Length && !string.IsNullOrEmpty(vals[i]) ? vals[i] : "—";
                bannerCells[i].Val.Foreground = Ui.B(value);
                bannerCells[i].Lbl.Foreground = Ui.B(sep.lbl);
            }
            foreach (var s in bannerSeps) s.Background = Ui.B(sep.border2);
        }

        static void SetBigText(BigTile t, string value, string unit, bool gray)
        {
            // Text variant of SetBig: always the neutral look, with the unit hidden when the value
            // is "—".
            t.Value.Text = value; t.Unit.Text = value == "—" ? "" : unit;
            t.Value.Foreground = Ui.B(gray ? "#94A3B8" : "#0C1929");
            t.Unit.Foreground = Ui.B("#5A6B7D");
            t.Label.Foreground = Ui.B("#5A6B7D");
            t.Box.Background = Ui.B("#FFFFFF"); t.Box.BorderBrush = Ui.B("#DFE9F2");
        }

        // ---------------------------------------------------------- kontrol
        void RenderControls()
        {
            if (snap == null) return;
            var p = snap.Perms; var c = snap.Ctl;
            if (IsDepo)
            {
                // Depot: all dosing buttons need edit permission and no command in flight.
                bool dc = p.Edit && !busy;
                bDozAc.IsEnabled = bDozKapat.IsEnabled = bDozOto.IsEnabled = bDozMan.IsEnabled = dc;
                // Any dosing mode other than "manuel" counts as automatic.
                Ui.SetActive(bDozOto, c.DozajMode != "manuel", "seg");
                Ui.SetActive(bDozMan, c.DozajMode == "manuel", "seg");
                dozManualRow.Visibility = c.DozajMode == "manuel" ? Visibility.Visible : Visibility.Collapsed;
                Ui.SetActive(bDozAc, c.DozajManualCmd == "ac", "ac");
                // The manual dosing command marks open only for "ac"; any other value marks close.
                Ui.SetActive(bDozKapat, c.DozajManualCmd != "ac", "kapat");
                dozajState.Text = c.DozajRunningLabel;
                // The program line appears only in automatic dosing with a non-empty program;
                // empty text also collapses it.
                programText.Text = (c.DozajMode != "manuel" && c.Program != "") ? "Program: " + c.Program : "";
                programText.Visibility = programText.Text == "" ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                // Well: mode buttons need edit permission, while open/close need pump permission
                // and manual mode.
                bool dc = p.Edit && !busy;
                bSeviye.IsEnabled = bManuel.IsEnabled = dc;
                Ui.SetActive(bSeviye, !c.IsManuel, "seg");
                Ui.SetActive(bManuel, c.IsManuel, "seg");
                bool man = p.Pump && c.IsManuel && !busy;
                bKapat.IsEnabled = bAc.IsEnabled = man;
                // Open/close are marked active only in manual mode, following the stored command,
                // and never while the one-shot flag is set.
                Ui.SetActive(bAc, c.IsManuel && c.StoredCmd == "ac" && !c.OneShot, "ac");
                Ui.SetActive(bKapat, c.IsManuel && c.StoredCmd != "ac" && !c.OneShot, "kapat");
                // Reset needs edit permission and is disabled while c.Pompa equals 2; it is marked
                // active while a reset is pending.
                bReset.IsEnabled = p.Edit && !busy && c.Pompa != 2;
                Ui.SetActive(bReset, c.PendingCmd == "reset", "reset");
                autoHint.Visibility = c.IsManuel ? Visibility.Collapsed : Visibility.Visible;
                // Otomatik modda ne olacak — eşikler ve anlık depo seviyesi.
                autoInfo.Visibility = c.IsManuel ? Visibility.Collapsed : Visibility.Visible;
                // Missing thresholds display as 40 and 90. Example: start 30 and stop 85 read
                // "depo %30 altına inince açılır, %85 olunca kapanır".
                int start = c.StartPct ?? 40, stop = c.StopPct ?? 90;
                autoInfoTitle.Text = $"Otomatik: depo %{start} altına inince açılır, %{stop} olunca kapanır";
                autoInfoText.Text = c.DepoSeviye is { } n ? $"Şu an depo %{n}" : "Depo seviyesi şu an bilinmiyor";
                autoInfoWarn.Text = c.SeviyeNot;
                // The warning shows only when the level setup is not ready and there is a note to
                // show.
                autoInfoWarn.Visibility = c.SeviyeHazir || c.SeviyeNot == "" ? Visibility.Collapsed : Visibility.Visible;
                bBoruAc.IsEnabled = bBoruKapat.IsEnabled = dc;
                Ui.SetActive(bBoruAc, c.BoruCmd == "ac", "ac");
                Ui.SetActive(bBoruKapat, c.BoruCmd != "ac", "kapat");
            }
            // The note is always visible: demo text first, then read-only text when the account
            // has neither edit nor pump permission, else the delivery notice.
            if (snap!.IsDemo) { note.Text = "Demo: komutlar yalnızca simüle edilir, gerçek cihaza gönderilmez."; note.Visibility = Visibility.Visible; }
            else if (!p.Edit && !p.Pump) { note.Text = "Salt okunur — bu hesapla komut yetkiniz yok."; note.Visibility = Visibility.Visible; }
            else { note.Text = "Komutlar cihaza bir sonraki veri alışverişinde iletilir."; note.Visibility = Visibility.Visible; }
        }

        async Task Cmd(string target, string action, string? confirm = null)
        {
            // Ignores clicks while another command is in flight or before the first snapshot.
            if (busy || snap == null) return;
            if (confirm != null)
            {
                // Close is the default button, so Enter cancels; only the primary result sends.
                var dlg = new ContentDialog
                {
                    Title = snap.IsDemo ? "Komut onayı (demo)" : "Komut onayı",
                    Content = confirm, PrimaryButtonText = "Gönder", CloseButtonText = "Vazgeç",
                    DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot,
                };
                if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
            }
            // busy is set before sending and RenderControls runs at once, so every command button
            // is disabled during the request.
            busy = true; RenderControls();
            // On any failure the error bar shows the exception message and the current snapshot
            // stays; finally clears busy and re-renders the controls in both outcomes.
            try
            {
                // The DepotIndex from the current snapshot is sent with the command.
                var msg = await App.Hub.SendControlAsync(r, target, action, snap.Ctl.DepotIndex);
                Show(InfoBarSeverity.Success, "Komut kaydedildi", msg);
                // busy is cleared before the reload so the Render inside LoadAsync already enables
                // the buttons. If a load is already running, LoadAsync returns at once and the
                // next poll shows the result.
                busy = false;
                await LoadAsync();
            }
            catch (Exception ex) { Show(InfoBarSeverity.Error, "Komut gönderilemedi", ex.Message); }
            finally { busy = false; RenderControls(); }
        }

        // -------------------------------------------------- bağlantı kutucukları
        void RenderUnits(CanliData l)
        {
            // Cihazın kendi sayfasında yalnızca BU cihaza ait birimler:
            // Kuyu → kuyu pompası (KY1/KY2), Depo → depo pompası (DP).
            string tip = IsDepo ? "DP" : "KY";
            // Units filtered by type prefix, case-insensitive; when none match, all units are
            // shown instead.
            var list = l.Units.Where(u => u.Tip.StartsWith(tip, StringComparison.OrdinalIgnoreCase)).ToList();
            if (list.Count == 0) list = l.Units;
            // The panel is rebuilt from scratch on every render.
            unitsPanel.Children.Clear();
            if (list.Count == 0)
            {
                unitsPanel.Children.Add(Ui.Text("Bağlantı bilgisi yok.", 13, color: "#5A6B7D"));
                return;
            }
            foreach (var u in list)
            {
                var grid = new Grid { RowSpacing = 6 };
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var head = new Grid();
                var tag = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                tag.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 1, 7, 2),
                    Background = Ui.B("#0C1929"), Child = Ui.Text(u.Tip, 11.5, FontWeights.Bold, "#FFFFFF"),
                });
                tag.Children.Add(Ui.Text(u.Name, 13, FontWeights.SemiBold, "#5A6B7D"));
                head.Children.Add(tag);
                // The online state sets both this status text and the card's border colour below.
                var onlineText = Ui.Text(u.Online ? "ÇEVRİMİÇİ" : "ÇEVRİMDIŞI", 11.5, FontWeights.Bold, u.Online ? "#059669" : "#94A3B8", 40);
                onlineText.HorizontalAlignment = HorizontalAlignment.Right;
                head.Children.Add(onlineText);
                grid.Children.Add(head);

                var row1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                row1.Children.Add(Ui.Text("GSM sinyal", 12, color: "#5A6B7D"));
                var bars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Bottom };
                // Five bars of height 4 + i × 2.6, from 6.6 for i = 1 up to 17 for i = 5. Bars up
                // to the Cubuk count are filled and null counts as 0. Example: Cubuk 3 fills the
                // first three bars.
                for (int i = 1; i <= 5; i++) bars.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = 5, Height = 4 + i * 2.6, RadiusX = 1.5, RadiusY = 1.5, VerticalAlignment = VerticalAlignment.Bottom,
                    Fill = Ui.B(i <= (u.Cubuk ?? 0) ? "#059669" : "#D7E0E8"),
                });
                row1.Children.Add(bars);
                var sk = Ui.Text(u.SebekeLabel, 12, FontWeights.SemiBold, "#0C1929"); sk.FontFamily = Ui.Mono;
                row1.Children.Add(sk);
                Grid.SetRow(row1, 1);
                grid.Children.Add(row1);

                var row2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row2.Children.Add(Ui.Text("Son veri", 12, color: "#5A6B7D"));
                // Absolute time in a monospaced font, followed by the relative time.
                var ts = Ui.Text(u.LastLabel, 12, FontWeights.SemiBold, "#0C1929"); ts.FontFamily = Ui.Mono;
                row2.Children.Add(ts);
                row2.Children.Add(Ui.Text(u.LastRel, 12, color: "#5A6B7D"));
                Grid.SetRow(row2, 2);
                grid.Children.Add(row2);

                unitsPanel.Children.Add(new Border
                {
                    Child = grid, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(12),
                    Background = Ui.B("#F7FAFC"), BorderBrush = Ui.B(u.Online ? "#A7F3D0" : "#E2E8F0"), BorderThickness = new Thickness(1),
                });
            }
        }

        /// <summary>
        /// Handles to one tile's parts, kept so SetBig and SetBigText can change its text and
        /// colours in place.
        /// </summary>
        sealed class BigTile
        {
            public Border Box;
            public TextBlock Value;
            public TextBlock Unit;
            public TextBlock Label;
        }

        /// <summary>
        /// Handles to one sensor card's parts, kept so SetSensor can update its text and recolour
        /// it in place.
        /// </summary>
        sealed class Sensor
        {
            public Border Box;
            public Border Ic;
            public FontIcon Glyph;
            public TextBlock Label;
            public TextBlock Value;
        }
    }
}
