/*
 * Builds the whole settings page in code inside the Body panel: an account card, two mode cards,
 * refresh and full-screen controls, and an about card with a log-folder button. The account card
 * and the mode highlight depend on the hub's state, so RenderAll redraws them on every visit and
 * on each hub StateChanged event while the page is shown. The refresh and full-screen controls
 * write straight to AppSettings and save. The init flag keeps that from happening while
 * OnNavigatedTo copies the stored values into the controls.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Obdavel.Scada.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Text;

namespace Obdavel.Scada.Views;

/// <summary>Ayarlar — hesap, çalışma modu ve ekran tercihleri.</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Emptied and rebuilt by RenderAccount on every render, so nothing added here outside that
    /// method survives a state change.
    /// </summary>
    private readonly StackPanel accountHost = new() { Spacing = 14 };
    /// <summary>
    /// The spinner is limited to 3–60 seconds; the ValueChanged handler clamps again before saving.
    /// </summary>
    private readonly NumberBox poll = new() { Minimum = 3, Maximum = 60, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 190, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(10) };
    private readonly ToggleSwitch fullscreen = new() { OnContent = "Açık", OffContent = "Kapalı" };
    /// <summary>
    /// Filled by ModeCard under the keys "canli" and "demo"; MarkMode recolors exactly these
    /// entries.
    /// </summary>
    private readonly Dictionary<string, Border> modeCards = new();
    /// <summary>
    /// True only while OnNavigatedTo loads stored values into the controls, so their change
    /// handlers do not save those values straight back.
    /// </summary>
    private bool init;

    public SettingsPage()
    {
        InitializeComponent();
        Body.Children.Add(Ui.Hero("\uE713", "Ayarlar", "Hesabınız, çalışma modu ve ekran tercihleri."));
        Body.Children.Add(Ui.Card(accountHost, 20));

        var modeBox = new StackPanel { Spacing = 12 };
        modeBox.Children.Add(Ui.SectionTitle("\uE9E9", "Çalışma modu"));
        var cards = new Grid { ColumnSpacing = 14 };
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each ModeCard call also registers its inner card in modeCards, which must happen before
        // the first MarkMode.
        var live = ModeCard("canli", "\uE80F", "Canlı sistem", "Sahadaki gerçek cihazlar; komutlar cihaza gider.");
        var demo = ModeCard("demo", "\uE768", "Demo", "Örnek verilerle tanıtım; internet gerekmez, komutlar simüle edilir.");
        cards.Children.Add(live);
        // The live card stays in column 0 by default; only the demo card needs an explicit column.
        Grid.SetColumn(demo, 1);
        cards.Children.Add(demo);
        modeBox.Children.Add(cards);
        Body.Children.Add(Ui.Card(modeBox, 20));

        poll.ValueChanged += (_, _) =>
        {
            // Value is NaN when the box is cleared. Otherwise it is clamped and then truncated, so
            // 45.9 is saved as 45 and 2.5 as 3.
            if (init || double.IsNaN(poll.Value)) return;
            AppSettings.PollSeconds = (int)Math.Clamp(poll.Value, 3, 60);
            AppSettings.Save();
            // Runs after the save so the hub is told about the interval that was just stored.
            App.Hub.ApplyPollInterval();
        };
        fullscreen.Toggled += (_, _) =>
        {
            // The setting is only stored; nothing here changes the current window.
            if (init) return;
            AppSettings.StartFullScreen = fullscreen.IsOn;
            AppSettings.Save();
        };
        var screen = new StackPanel { Spacing = 14 };
        screen.Children.Add(Ui.SectionTitle("\uE7F4", "Görünüm ve yenileme"));
        screen.Children.Add(Forms.Row(2,
            Forms.Field("Canlı veri yenileme (saniye)", poll, "Sunucudan yeni veri alma aralığı."),
            Forms.Field("Açılışta tam ekran", fullscreen, "Duvar monitörü için. F11 ile her an açıp kapatabilirsiniz.")));
        screen.Children.Add(Ui.Text("Kısayollar: F11 tam ekran · Esc tam ekrandan çık · F5 yenile", 12.5, color: "#5A6B7D"));
        Body.Children.Add(Ui.Card(screen, 20));

        var open = Ui.ActionButton("Günlük klasörünü aç", "\uE838", false);
        open.Click += (_, _) =>
        {
            try
            {
                // Creating the folder first gives Explorer something to open even before any log
                // exists; it does nothing if the folder is already there.
                Directory.CreateDirectory(AppInfo.DataFolder);
                // The quotes keep a path with spaces as one Explorer argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + AppInfo.DataFolder + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Write("Klasör açılamadı: " + ex.Message); }
        };
        var about = new StackPanel { Spacing = 8 };
        about.Children.Add(Ui.SectionTitle("\uE946", "Hakkında"));
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        brand.Children.Add(new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(14),
            Background = Ui.Gradient(0, 0, 1, 1, (0.0, "#ECFEFF"), (1.0, "#DBEAFE")),
            Padding = new Thickness(6),
            Child = new Microsoft.UI.Xaml.Controls.Image { Source = Ui.Img("logo-sembol.png"), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform }
        });
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.Text("Rennevo SCADA  ·  sürüm " + AppInfo.Version, 15, FontWeights.SemiBold, "#0C1929"));
        info.Children.Add(Ui.Text("OBDAVEL Elektronik — kuyu, depo ve klor otomasyonu izleme ve kontrol", 13, color: "#5A6B7D"));
        brand.Children.Add(info);
        about.Children.Add(brand);
        about.Children.Add(open);
        Body.Children.Add(Ui.Card(about, 20));
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Brackets the two assignments below so the Toggled and ValueChanged handlers return early
        // for them.
        init = true;
        poll.Value = AppSettings.PollSeconds;
        fullscreen.IsOn = AppSettings.StartFullScreen;
        init = false;
        // Paired with the removal in OnNavigatedFrom, so each visit holds exactly one subscription
        // and a page that was left is not redrawn.
        App.Hub.StateChanged += RenderAll;
        // Draws once right away, because the event may not fire while the page is open.
        RenderAll();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        App.Hub.StateChanged -= RenderAll;
    }

    private void RenderAll()
    {
        RenderAccount();
        MarkMode();
    }

    // -------------------------------------------------------------------- hesap

    private void RenderAccount()
    {
        accountHost.Children.Clear();
        accountHost.Children.Add(Ui.SectionTitle("\uE77B", "Hesap"));
        var hub = App.Hub;
        // True outside demo in any state except LoggedOut, so an Offline session still counts as
        // signed in and keeps its sign-out button.
        var logged = !hub.IsDemoMode && hub.State != HubState.LoggedOut;
        var user = hub.User;
        // Priority: demo text first, then the user's non-empty Display, then the stored username
        // if signed in, else the not-signed-in text. For example, live mode with an empty Display
        // shows AppSettings.Username.
        string display = hub.IsDemoMode ? "Demo modu"
            : user?.Display is { Length: > 0 } ? user.Display
            : logged ? AppSettings.Username : "Giriş yapılmadı";

        var row = new Grid { ColumnSpacing = 18 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Id falls back to 0 without a user, and the avatar index is forced to 0 unless signed in.
        row.Children.Add(Avatars.View(user?.Id ?? 0, logged ? user?.Avatar ?? 0 : 0, hub.IsDemoMode ? "Demo" : display, 72));

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        info.Children.Add(Ui.Text(display, 21, FontWeights.Bold, "#0C1929"));
        // The default arm covers every state other than these three, which gives the demo wording.
        var (tone, status) = hub.State switch
        {
            HubState.Live => ("ok", "Bağlı · " + RoleLabel(user?.Role)),
            HubState.Offline => ("bad", "Sunucuya ulaşılamıyor · otomatik yeniden denenir"),
            HubState.LoggedOut => ("warn", "Oturum yok — canlı veriler için giriş yapın"),
            _ => ("info", "Örnek verilerle çalışılıyor; komutlar gerçek cihaza gitmez"),
        };
        info.Children.Add(Forms.Badge(status, tone));
        // The username line appears only for a signed-in session with a non-empty stored username.
        if (logged && AppSettings.Username != "")
            info.Children.Add(Ui.Text("Kullanıcı adı: " + AppSettings.Username, 12.5, color: "#5A6B7D"));
        Grid.SetColumn(info, 1);
        row.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        if (logged)
        {
            var go = Ui.ActionButton("Hesabım ve fotoğraf", "\uE77B");
            go.Click += (_, _) => App.MainWin?.Go("hesap");
            actions.Children.Add(go);
            var logout = Ui.ActionButton("Oturumu kapat", "\uF3B1", false);
            // Signs out first, then opens the login page.
            logout.Click += (_, _) => { App.Hub.Logout(); App.MainWin?.Go("giris"); };
            actions.Children.Add(logout);
        }
        else
        {
            var login = Ui.ActionButton("Giriş yap", "\uE77B");
            login.Click += (_, _) => App.MainWin?.Go("giris");
            actions.Children.Add(login);
        }
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        accountHost.Children.Add(row);
    }

    /// <summary>
    /// Null or unknown roles get the generic user label.
    /// </summary>
    private static string RoleLabel(string? role) => role switch
    {
        "admin" => "Sistem yöneticisi",
        "il" => "İl yöneticisi",
        "ilce" => "İlçe yöneticisi",
        "muhtar" => "Muhtar",
        _ => "Kullanıcı"
    };

    // -------------------------------------------------------------------- kartlar

    private Border ModeCard(string key, string glyph, string title, string text)
    {
        var icon = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(12),
            Background = Ui.B("#ECFEFF"),
            Child = Ui.Icon(glyph, 18, "#0891B2")
        };
        var strings = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        strings.Children.Add(Ui.Text(title, 15.5, FontWeights.Bold, "#0C1929"));
        var description = Ui.Text(text, 12.5, color: "#5A6B7D");
        description.TextWrapping = TextWrapping.Wrap;
        description.TextTrimming = TextTrimming.None;
        strings.Children.Add(description);
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(icon);
        Grid.SetColumn(strings, 1);
        row.Children.Add(strings);
        var card = new Border
        {
            Child = row,
            Padding = new Thickness(16, 14, 16, 14),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(2)
        };
        // Stored by key, so a second card with the same key would replace the first in the
        // highlight loop.
        modeCards[key] = card;
        var host = Ui.Clickable(card);
        host.Tapped += async (_, _) => await SelectMode(key);
        // The extra Border is what the constructor places in the grid, while the inner card
        // registered above is what MarkMode recolors.
        return new Border { Child = host };
    }

    private void MarkMode()
    {
        // Only two states are possible here: demo or live.
        var active = App.Hub.IsDemoMode ? "demo" : "canli";
        foreach (var (key, card) in modeCards)
        {
            var on = key == active;
            card.Background = Ui.B(on ? "#ECFEFF" : "#FFFFFF");
            card.BorderBrush = Ui.B(on ? "#0891B2" : "#E3EDF5");
        }
    }

    private async Task SelectMode(string key)
    {
        var wantDemo = key == "demo";
        // Tapping the card of the current mode does nothing.
        if (wantDemo == App.Hub.IsDemoMode) return;
        // The switch to demo happens at once, so the page redraws immediately.
        if (wantDemo) { App.Hub.UseDemo(); RenderAll(); return; }
        await App.Hub.UseLiveAsync();
        // If going live leaves the hub signed out, the login page opens instead of a redraw.
        if (App.Hub.State == HubState.LoggedOut) { App.MainWin?.Go("giris"); return; }
        RenderAll();
    }
}
