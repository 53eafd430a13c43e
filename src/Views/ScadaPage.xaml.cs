/*
 * Hosts the network schematic inside a uniformly stretched Viewbox, adds five summary cards in
 * code, and redraws whenever the hub reports a system or state change while the page is shown.
 * Refresh either shows the overlay when there is no system snapshot, or fills the cards from the
 * summary returned by the schematic's Update. It first runs a full Build when the layout key
 * changes. Host resizes are debounced through a one-shot timer that calls the same Refresh. Hub
 * subscriptions and the schematic's Resume/Pause are paired between OnNavigatedTo and
 * OnNavigatedFrom, so handlers never pile up across visits.
 */
using Obdavel.Scada.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdavel.Scada.Views;

/// <summary>
/// Ana ekran — tüm kuyular, depo ve iki debimetre tek şemada; durum ve alarmlar yerleştiriliyor.
/// </summary>
public sealed partial class ScadaPage : Page
{
    private readonly Schematic schema = new();
    private readonly Kpi kRun, kIn, kOut, kKlor, kKapi;
    private readonly Storyboard alarmBlink;
    private readonly DispatcherQueueTimer resizeTimer;
    /// <summary>
    /// Layout key of the last Build; starting empty guarantees the first Refresh with data builds
    /// the schematic.
    /// </summary>
    private string signature = "";
    /// <summary>
    /// Width/height ratio the schematic was last built for; zero or less means not set yet.
    /// </summary>
    private double aspect;

    /// <summary>Bir KPI kartındaki değer metni ile ikonu.</summary>
    private sealed class Kpi
    {
        public Border Box = null!;
        public Border IconTile = null!;
        public TextBlock Label = null!;
        public TextBlock Value = null!;
        public TextBlock Sub = null!;
    }

    public ScadaPage()
    {
        InitializeComponent();
        SchemaBox.Child = schema.Root;
        // A tapped unit reports its slot, which the hub maps to a device reference; with no main
        // window the tap does nothing.
        schema.UnitTapped += slot => { App.MainWin?.OpenDevice(App.Hub.RefFor(slot)); };

        // Boyut değişimini debounce ediyoruz: her piksel hareketinde şema yeniden kurulmasın.
        resizeTimer = DispatcherQueue.CreateTimer();
        resizeTimer.Interval = TimeSpan.FromMilliseconds(220);
        resizeTimer.IsRepeating = false;
        resizeTimer.Tick += (_, _) => Refresh();
        SchemaHost.SizeChanged += (_, e) =>
        {
            // Sizes of 50 pixels or less in either direction are ignored, so a collapsed or
            // half-laid-out host never schedules a refresh.
            if (e.NewSize.Height <= 50 || e.NewSize.Width <= 50) return;
            // Restarting the timer on every event means Refresh runs once, 220 ms after the last
            // size change of a burst.
            resizeTimer.Stop();
            resizeTimer.Start();
        };

        // Columns 0 to 4 line up with the five star columns declared for KpiRow.
        kRun = AddKpi(0, "Çalışan kuyu", "pompa.png");
        kIn = AddKpi(1, "Ana depoya giriş", "debimetre.png");
        kOut = AddKpi(2, "Depo çıkış debimetresi", "sebeke.png");
        kKlor = AddKpi(3, "Klor tankı", "klor-pompa.png");
        // A null asset makes the card show a font icon instead of an image.
        kKapi = AddKpi(4, "Depo kapısı", null);

        // Alarm ikonu için yanıp sönme animasyonu.
        alarmBlink = new Storyboard();
        // AutoReverse makes each blink a full second: half a second down to 0.3 opacity, half a
        // second back.
        var anim = new DoubleAnimation
        {
            From = 1.0, To = 0.3, Duration = new Duration(TimeSpan.FromSeconds(0.5)),
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever
        };
        Storyboard.SetTarget(anim, AlarmIcon);
        Storyboard.SetTargetProperty(anim, "Opacity");
        alarmBlink.Children.Add(anim);

        OverlayLogin.Click += (_, _) =>
        {
            // Every state other than logged out is treated as a connection problem and leads to
            // the settings page.
            if (App.Hub.State == HubState.LoggedOut) App.MainWin?.Go("giris");
            else App.MainWin?.Go("ayarlar");
        };
        // Refresh runs right away so the overlay is replaced without waiting for a hub event.
        OverlayDemo.Click += (_, _) => { App.Hub.UseDemo(); Refresh(); };
    }

    private Kpi AddKpi(int col, string label, string? asset)
    {
        var k = new Kpi();

        k.IconTile = new Border
        {
            Width = 58, Height = 58, CornerRadius = new CornerRadius(15),
            Background = Ui.B("#ECFEFF"), Padding = new Thickness(7),
            Child = asset != null ? new Image { Source = Ui.Img(asset), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform }
                                  : Ui.Icon("\uE72E", 24, "#0891B2")
        };

        k.Label = Ui.Text(Fmt.Upper(label), 12.5, Microsoft.UI.Text.FontWeights.Bold, "#5A6B7D", 50);
        k.Value = Ui.Text("—", 31, Microsoft.UI.Text.FontWeights.Bold, "#0C1929");
        k.Value.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        k.Sub = Ui.Text("", 12.5, null, "#5A6B7D");
        k.Sub.Visibility = Visibility.Collapsed;

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        text.Children.Add(k.Label);
        text.Children.Add(k.Value);
        text.Children.Add(k.Sub);

        var inner = new Grid { ColumnSpacing = 13 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.Children.Add(k.IconTile);
        Grid.SetColumn(text, 1);
        inner.Children.Add(text);

        k.Box = new Border
        {
            Child = inner, CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 10, 16, 10), BorderThickness = new Thickness(1)
        };
        // The card border is created without brushes, so this call is what gives it its normal
        // colours.
        SetKpiBad(k, false);
        Grid.SetColumn(k.Box, col);
        KpiRow.Children.Add(k.Box);
        return k;
    }

    /// <summary>
    /// One flag switches the whole card between the red alarm palette and the normal one, including
    /// the icon tile.
    /// </summary>
    private static void SetKpiBad(Kpi k, bool bad)
    {
        k.Box.Background = Ui.B(bad ? "#DC2626" : "#E8FFFFFF");
        k.Box.BorderBrush = Ui.B(bad ? "#DC2626" : "#DBE7F1");
        k.Label.Foreground = Ui.B(bad ? "#E6FFFFFF" : "#5A6B7D");
        k.Value.Foreground = Ui.B(bad ? "#FFFFFF" : "#0C1929");
        k.Sub.Foreground = Ui.B(bad ? "#E6FFFFFF" : "#5A6B7D");
        k.IconTile.Background = bad ? Ui.B("#FFFFFF", 0.2) : Ui.B("#ECFEFF");
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        App.Hub.SistemChanged += Refresh;
        App.Hub.StateChanged += Refresh;
        Refresh();
        schema.Resume();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        App.Hub.SistemChanged -= Refresh;
        App.Hub.StateChanged -= Refresh;
        schema.Pause();
    }

    /// <summary>Arayüz state'ini hub'ın en son geçirdiği duruma göre güncelliyor.</summary>
    private void Refresh()
    {
        var hub = App.Hub;
        var s = hub.Sistem;

        // No snapshot means nothing to draw, so the overlay explains why based on the hub state.
        if (s == null) { ShowOverlay(hub.State); return; }
        Overlay.Visibility = Visibility.Collapsed;
        SchemaBox.Opacity = 1;

        double pw = SchemaHost.ActualWidth, ph = SchemaHost.ActualHeight;
        if (pw > 50 && ph > 50)
        {
            double wants = pw / ph;
            // The ratio is only replaced when it moves more than 3 percent. For example, with
            // aspect 1.60, a 1000×600 host gives 1.667, about 4.2 percent off, so it is updated. A
            // 1000×620 host gives 1.613, under 1 percent, so it is kept. The aspect <= 0 test runs
            // first and so guards the division.
            if (aspect <= 0 || Math.Abs(wants - aspect) / aspect > 0.03) aspect = wants;
        }

        // Wells plan, tank name, each well's name plus target, and the ratio to two decimals make
        // up the key. Any change forces a full Build; otherwise only Update runs.
        string sig = SchemaLayout.Plan(s.Kuyular, 0).Signature + "|" + s.Depo.Ad + "|" + string.Join(",", s.Kuyular.Select(k => k.Ad + k.Hedef)) + "|" + aspect.ToString("0.00");
        if (sig != signature) { schema.Build(s, aspect); signature = sig; }

        var m = schema.Update(s);

        DemoChip.Visibility = s.Demo ? Visibility.Visible : Visibility.Collapsed;
        // Demo mode and snapshots without a timestamp show the local clock time instead.
        UpdatedRun.Text = hub.State == HubState.Demo || s.Zaman == "" ? DateTime.Now.ToString("HH:mm:ss") : s.Zaman;

        // Shows running over total, e.g. "3 / 5".
        kRun.Value.Text = $"{m.Calisan} / {m.Toplam}";
        kIn.Value.Text = Fmt.N(m.AnaDebi, 1) + " m³/h";
        kOut.Value.Text = m.OutText;
        kOut.Sub.Text = m.OutSub;
        kOut.Sub.Visibility = Visibility.Visible;
        // Three outcomes: a dash when the level is unknown, otherwise empty or present.
        kKlor.Value.Text = !m.KlorKnown ? "—" : (m.KlorLow ? "BİTTİ" : "VAR");
        kKapi.Value.Text = !m.KapiKnown ? "—" : (m.KapiAcik ? "AÇIK" : "KAPALI");
        // Only the chlorine and door cards can turn red; the other three always keep the normal
        // palette.
        SetKpiBad(kKlor, m.KlorLow);
        SetKpiBad(kKapi, m.KapiAcik);

        // Alarm strip: one item per alarm, tapping it opens that unit like the schematic does. The
        // icon blink starts only when the strip appears, so refreshes don't restart it.
        AlarmItems.Children.Clear();
        foreach (var a in m.Alarms)
        {
            var t = Ui.Text(a.Ad + " — " + a.Text, 13.5, Microsoft.UI.Text.FontWeights.SemiBold, "#B91C1C");
            t.Tapped += (_, _) => App.MainWin?.OpenDevice(App.Hub.RefFor(a.Slot));
            AlarmItems.Children.Add(t);
        }
        bool alarm = m.Alarms.Count > 0;
        if (!alarm) alarmBlink.Stop();
        else if (AlarmStrip.Visibility == Visibility.Collapsed) alarmBlink.Begin();
        AlarmStrip.Visibility = alarm ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowOverlay(HubState state)
    {
        // The schematic stays faintly visible behind the overlay, and the alarm strip is hidden
        // while it shows.
        SchemaBox.Opacity = 0.15;
        Overlay.Visibility = Visibility.Visible;
        AlarmStrip.Visibility = Visibility.Collapsed;

        if (state == HubState.LoggedOut)
        {
            OverlayIcon.Glyph = "\uE72E";
            OverlayTitle.Text = "Canlı sisteme giriş gerekli";
            OverlayText.Text = "Sunucudaki SCADA hesabınızla giriş yapın (Ayarlar → Sunucu girişi). Şifreniz bu bilgisayara kaydedilmez. İsterseniz demo verisiyle devam edebilirsiniz.";
            OverlayLogin.Content = "Giriş yap";
        }
        else
        {
            OverlayIcon.Glyph = "\uE7BA";
            OverlayTitle.Text = "Sunucuya ulaşılamıyor";
            // Falls back to a generic message when the hub recorded no error.
            OverlayText.Text = (App.Hub.LastError ?? "Bağlantı yok.") + "  Otomatik olarak yeniden denenecek.";
            OverlayLogin.Content = "Bağlantı ayarları";
        }
    }
}

public sealed record SchemaAlarm(string Ad, string Text, int Slot);

/// <summary>Şema güncellemesinden ScadaPage'e dönen özet.</summary>
public sealed class SchemaSummary
{
    /// <summary>
    /// Defaults hold until Update fills them: a dash for outflow and "son periyot" as its caption.
    /// </summary>
    public int Calisan, Toplam;
    public double AnaDebi;
    public bool KlorKnown, KlorLow;
    public bool KapiKnown, KapiAcik;
    public string OutText = "—", OutSub = "son periyot";
    public List<SchemaAlarm> Alarms = new();
    public string Zaman = "";
}
