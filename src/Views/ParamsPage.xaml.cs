/*
 * Loads the account's device list and one device's parameter payload from the server, then builds
 * every settings section in code as WinUI controls inside Body, with a navigation list in the left
 * card. OnNavigatedTo fetches devices, settles the current device, builds the picker and calls
 * LoadAsync. LoadAsync stores the response in data and calls BuildNav then Render, and Render
 * picks a section builder by the section key. Every change goes through Post, which replaces data
 * with the server response and rebuilds nav and body. A 4-second timer reloads quietly while the
 * level calibration section is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Obdavel.Scada.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Obdavel.Scada.Views;

public sealed partial class ParamsPage : Page
{
    /// <summary>
    /// The same endpoint serves both reads (GET with ?id=) and every change (POST with an action
    /// field in the body), so the server decides the effect from that field.
    /// </summary>
    private const string Endpoint = "api/mobile/parametreler.php";

    /// <summary>
    /// Latest server response for the current device. Every section builder reads from it, and it
    /// is replaced whole on each load or successful post, never patched field by field.
    /// </summary>
    private JsonNode? data;
    /// <summary>
    /// Current device reference; OnNavigatedTo may replace it with the navigation parameter and
    /// later force a real device id from the fetched list.
    /// </summary>
    private DeviceRef r = new(null, 0, "param");
    /// <summary>
    /// Key of the section shown on the right; BuildNav may overwrite it when the key is not among
    /// the sections allowed for this device.
    /// </summary>
    private string section = "kuyu";
    /// <summary>
    /// Created once navigation succeeds and stopped when leaving the page; its ticks only reload
    /// while section is "kalibrasyon".
    /// </summary>
    private DispatcherQueueTimer? calTimer;
    /// <summary>
    /// Set by OnNavigatedFrom and cleared by OnNavigatedTo, so an OnNavigatedTo still awaiting the
    /// server starts no timer after the page has been left.
    /// </summary>
    private bool left;
    /// <summary>
    /// The section card that Render put in Body last; a failed post shows its error there, like
    /// a successful one its message, when a rebuild (an earlier post of the same save, or the
    /// calibration refresh) has replaced the card it started from.
    /// </summary>
    private Forms.Section? shown;

    // Flash message to show after the next re-render (kept across renders).
    private (InfoBarSeverity Level, string Title, string Message)? pendingFlash;

    /// <summary>
    /// Permission flags default to false, so a response without a perms object renders everything
    /// read-only.
    /// </summary>
    private bool CanEdit => J.Bool(data?["perms"], "edit", false);
    private bool CanLocation => J.Bool(data?["perms"], "editLocation", false);
    /// <summary>
    /// Falls back to 0 when no device is set, so request URLs and bodies always carry a number.
    /// </summary>
    private int Id => r.DeviceId ?? 0;
    private string Rol => J.Str(data?["device"], "rol");
    /// <summary>
    /// A device whose role is empty or unknown satisfies both checks, so it gets both the well and
    /// the depot sections.
    /// </summary>
    private bool ShowWell => Rol != "depo";   // kuyu & karışık
    private bool ShowDepot => Rol != "kuyu";  // depo & karışık

    public ParamsPage() { InitializeComponent(); }

    /// <summary>
    /// Declared async void because it overrides a navigation handler; the exceptions it expects are
    /// caught inside the try blocks below.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        left = false;
        // A parameter that is not a DeviceRef keeps the previous reference instead of clearing it.
        r = e.Parameter as DeviceRef ?? r;

        // Jump straight to a section
        if (Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--ayar=", StringComparison.OrdinalIgnoreCase)) is { } ay)
            section = ay["--ayar=".Length..].ToLowerInvariant();

        // In demo mode the picker card is hidden and only a notice is shown, so no API call is
        // made and no timer is started.
        if (App.Hub.IsDemoMode)
        {
            NavCard.Visibility = Visibility.Collapsed;
            Body.Children.Add(Forms.LiveRequired("Cihaz ayarları"));
            return;
        }
        // Placeholder while loading; it is removed by the Body.Children.Clear in the error paths
        // or in Render once data arrives.
        Body.Children.Add(new ProgressRing { IsActive = true, Width = 40, Height = 40, Margin = new Thickness(0, 60, 0, 0) });

        // Device list first (icon header + picker)
        var devices = new List<(int Id, string Name)>();
        try
        {
            // A missing or non-array "devices" value yields null here, and the loop below then
            // runs over an empty sequence, leading to the "Cihaz yok" card.
            var list = (await App.Hub.Api.GetAsync("api/mobile/devices.php"))["devices"] as JsonArray;
            foreach (var d in list?.OfType<JsonNode>() ?? Enumerable.Empty<JsonNode>())
            {
                var code = J.Str(d, "code");
                // Display text joins name and code, e.g. name "Merkez" with code "K12" shows
                // "Merkez  ·  K12", and an empty code shows just the name.
                devices.Add(((J.Int(d, "id") ?? 0), J.Str(d, "name") + (code != "" ? "  ·  " + code : "")));
            }
        }
        catch (Exception ex)
        {
            Body.Children.Clear();
            Body.Children.Add(Forms.SectionCard("\uE7BA", "Cihaz listesi alınamadı", ex.Message, "Kaydet", false).Card);
            return;
        }
        if (devices.Count == 0)
        {
            Body.Children.Clear();
            Body.Children.Add(Forms.SectionCard("\uE946", "Cihaz yok", "Bu hesaba bağlı cihaz bulunamadı.", "Kaydet", false).Card);
            return;
        }
        // The incoming device is kept only when it is a real (non-demo) slot and still belongs to
        // this account. Otherwise the first listed device is used, e.g. an id of 7 not in the list
        // [3, 5] becomes 3.
        if (!(r.DemoSlot == false && r.DeviceId is { } cur && devices.Any(d => d.Id == cur)))
            r = r with { DeviceId = devices[0].Id, DemoSlot = false };

        // Runs after r is settled, so the picker pre-selects the same device that LoadAsync is
        // about to fetch.
        BuildPicker(devices);
        // The first load asks for the location tree; later quiet refreshes do not and rely on
        // KeepTree to keep it.
        await LoadAsync(withTree: true);
        if (left) return;

        // Calibration auto-refresh every 4 s while the calibration section is open;
        // silent, so the page does not flicker.
        calTimer = DispatcherQueue.CreateTimer();
        calTimer.Interval = TimeSpan.FromSeconds(4);
        // The section check runs on every tick, so leaving the calibration section stops the
        // reloads without stopping the timer.
        calTimer.Tick += async (_, _) => { if (section == "kalibrasyon") await LoadAsync(withTree: false, quiet: true); };
        calTimer.Start();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Stopping here keeps the timer from issuing requests after the page has been left.
        left = true;
        calTimer?.Stop();
    }

    private void BuildPicker(List<(int Id, string Name)> devices)
    {
        // Cleared first so that building the picker again does not stack a second header and combo
        // box.
        PickHost.Children.Clear();
        PickHost.Children.Add(Ui.Text("CİHAZ", 11, FontWeights.Bold, "#5A6B7D", 60));
        var cb = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 42, CornerRadius = new CornerRadius(11) };
        foreach (var (did, name) in devices)
        {
            var item = new ComboBoxItem { Content = name, Tag = did };
            cb.Items.Add(item);
            // The initial selection is set before the SelectionChanged handler is attached, so it
            // does not trigger a reload.
            if (did == Id) cb.SelectedItem = item;
        }
        cb.SelectionChanged += async (_, _) =>
        {
            // The d != Id guard skips reselecting the device already shown, which would otherwise
            // fetch the same data again.
            if (cb.SelectedItem is ComboBoxItem { Tag: int d } && d != Id)
            {
                r = r with { DeviceId = d, DemoSlot = false };   // picking resolves any demo slot
                App.MainWin?.HideDeviceBar();   // parametreler kendi seçicisini kullanır
                // Cleared before the load so the permission and role checks do not use the
                // previous device's data while the new one is fetched.
                data = null;
                await LoadAsync(withTree: true);
            }
        };
        PickHost.Children.Add(cb);
    }

    /// <summary>
    /// quiet=true comes only from the calibration timer. A failed quiet load leaves the page as it
    /// was, while a normal failure replaces the body with an error card.
    /// </summary>
    private async Task LoadAsync(bool withTree, bool quiet = false)
    {
        // quiet = the 4-second calibration auto-refresh: update silently and never
        // show an error card. A reply for a device the user has since left in the picker is
        // dropped.
        var id = Id;
        try
        {
            // tree: the Konum section needs the province/district/settlement tree.
            var d = await App.Hub.Api.GetAsync($"{Endpoint}?id={id}" + (withTree ? "&tree=1" : ""));
            if (id != Id) return;
            // KeepTree runs before data is replaced, because it copies the tree out of the old
            // data.
            KeepTree(d);
            data = d;
            // The new data is stored even when the user has already moved off the calibration
            // section, but the page is not rebuilt in that case.
            if (quiet && section != "kalibrasyon") return;
            // Nav is rebuilt before Render because BuildNav may change section, and Render draws
            // whichever section is current then.
            BuildNav();
            Render();
        }
        catch (Exception ex)
        {
            if (quiet || id != Id) return;
            Body.Children.Clear();
            var s = Forms.SectionCard("\uE7BA", "Cihaz ayarları alınamadı", ex.Message, "Kaydet", false);
            Body.Children.Add(s.Card);
        }
    }

    // Slim read responses (e.g. the calibration-only fetch) carry no tree —
    // keep the one already loaded so the Konum picker never goes blank.
    private void KeepTree(JsonNode? n)
    {
        // Only fills in a tree when the new response has none and the old data has one. DeepClone
        // is needed because a System.Text.Json node can belong to only one parent, and the old one
        // is still attached to data.
        if (n is JsonObject o && o["tree"] is null && data?["tree"] is { } t)
            o["tree"] = t.DeepClone();
    }

    private void BuildNav()
    {
        // The whole list, header included, is rebuilt on every call, so it always reflects the
        // current data and section.
        NavList.Children.Clear();
        var name = J.Str(data?["device"], "name");
        var code = J.Str(data?["device"], "code");
        var head = new StackPanel { Margin = new Thickness(8, 4, 8, 10) };
        head.Children.Add(Ui.Text(Fmt.Upper("Ayarlar ve kalibrasyon"), 11.5, FontWeights.Bold, "#5A6B7D", 60));
        head.Children.Add(Ui.Text(name, 17, FontWeights.Bold, "#0C1929"));
        head.Children.Add(Ui.Text(code, 12, FontWeights.SemiBold, "#0E7490"));
        NavList.Children.Add(head);

        // Order: pump(s), debimetre, kalibrasyon; konum leads when allowed.
        var sections = new List<(string Key, string Name, string Icon)>();
        // Visible sections follow the role: "kuyu" gives Kuyu pompası and Debimetre, "depo" gives
        // Klor pompası, Debimetre and Seviye kalibrasyonu, and any other role gives all four.
        if (ShowWell) sections.Add(("kuyu", "Kuyu pompası", "pompa.png"));
        if (ShowDepot) sections.Add(("klor", "Klor pompası", "klor-pompa.png"));
        sections.Add(("debimetre", "Debimetre", "debimetre.png"));
        if (ShowDepot) sections.Add(("kalibrasyon", "Seviye kalibrasyonu", "tank.png"));
        // Inserted at index 0, so Konum heads the list and becomes the fallback below when no
        // calibration section exists.
        if (CanLocation) sections.Insert(0, ("konum", "İstasyon konumu", "\uE707"));

        // Repairs a section key that is not shown. A "depo" device falls back to "kalibrasyon",
        // while a "kuyu" device falls back to "kuyu", or to "konum" when location editing is
        // allowed.
        if (sections.All(s => s.Key != section))
            section = sections.Any(s => s.Key == "kalibrasyon") ? "kalibrasyon" : sections[0].Key;

        foreach (var (key, label, icon) in sections)
        {
            var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // An icon name ending in ".png" is drawn as an image, and any other string is treated
            // as a glyph, as with Konum's icon.
            FrameworkElement mark = icon.EndsWith(".png")
                ? new Image { Source = Ui.Img(icon), Width = 28, Height = 28, Stretch = Stretch.Uniform }
                : new Border { Width = 28, Height = 28, Child = Ui.Icon(icon, 16, "#0891B2") };
            pills.Children.Add(mark);
            pills.Children.Add(new TextBlock { Text = label, FontSize = 14.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            bool on = key == section;
            var btn = new Button { Content = pills, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Height = 50, CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0), UseSystemFocusVisuals = false };
            // The highlight colours are chosen only from whether this entry matches section at
            // build time; a click rebuilds the whole list to move the highlight.
            Ui.Paint(btn, on ? "#ECFEFF" : "#00000000", on ? "#0E7490" : "#0C1929",
                     on ? "#3D0891B2" : "#00000000", "#EEF6FA", "#0C1929");
            // Switching sections only rebuilds from the data already held; no request is made.
            btn.Click += (_, _) => { section = key; BuildNav(); Render(); };
            NavList.Children.Add(btn);
        }
    }

    private void Render()
    {
        // Clearing first also removes the progress ring or any earlier error card.
        Body.Children.Clear();
        if (!CanEdit)
            Body.Children.Add(new InfoBar { IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Informational,
                Title = "Salt okunur", Message = "Bu rolde parametreler yalnızca görüntülenir." });

        // Any key not listed, including "kuyu", draws the well pump section.
        Forms.Section s = section switch
        {
            "klor" => Klor(),
            "debimetre" => Debimetre(),
            "kalibrasyon" => Kalibrasyon(),
            "konum" => Konum(),
            _ => Kuyu(),
        };

        // Read-only: strip save actions
        if (!CanEdit || (section == "konum" && !CanLocation))
        {
            // Read-only mode hides the save row and disables hit testing on the inputs, so values
            // stay visible but cannot be edited or submitted.
            s.Actions.Visibility = Visibility.Collapsed;
            s.Body.IsHitTestVisible = false;
        }

        // The flash is shown on the newly built section and then cleared, so it appears exactly
        // once after the re-render that follows a save.
        if (pendingFlash is { } f) { s.Show(f.Level, f.Title, f.Message); pendingFlash = null; }

        shown = s;
        Body.Children.Add(s.Card);
    }

    // Confirmation dialog (danger actions only)
    private async Task<bool> Confirm(string text)
    {
        // Close is the default button, so pressing Enter cancels a destructive action.
        var dlg = new ContentDialog { Title = "Onay", Content = text, PrimaryButtonText = "Evet",
            CloseButtonText = "Vazgeç", DefaultButton = ContentDialogButton.Close };
        // A WinUI 3 ContentDialog needs a XamlRoot before ShowAsync can display it.
        dlg.XamlRoot = XamlRoot;
        return await dlg.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>POST a change, show the Turkish message, and re-render from
    /// the response. On error the user's values stay in the inputs. Returns false when the change
    /// was declined or failed, or the user picked another device meanwhile.</summary>
    private async Task<bool> Post(Forms.Section s, object body, string? confirm = null)
    {
        // A declined confirmation returns before the save button is disabled, so nothing changes
        // on screen.
        if (confirm is not null && !await Confirm(confirm)) return false;
        // Disabled while the request runs so the same change cannot be posted twice. On success
        // the whole section is rebuilt with a fresh button.
        s.Save.IsEnabled = false;
        // The reply, or the error, of a post for a device the user has since left in the picker
        // is not shown on the new device's page.
        var id = Id;
        try
        {
            var d = await App.Hub.Api.PostAsync(Endpoint, body);
            if (id != Id) return false;
            // KeepTree must run before data is overwritten, while the old tree is still reachable
            // through data.
            KeepTree(d);   // mutation responses carry section data only
            data = d;
            // The flash uses the server's "message" text when present, otherwise the fixed
            // fallback. It is stored here because Render rebuilds the section and would drop a
            // message shown on the old one.
            pendingFlash = (InfoBarSeverity.Success, "Kaydedildi", J.Str(d, "message", "Ayarlar kaydedildi."));
            // Rebuilt because the response may change device name, role or permissions, which
            // drive the nav list.
            BuildNav();
            Render();
            return true;
        }
        catch (Exception ex)
        {
            if (id != Id) return false;
            // On failure the section is not rebuilt, so the user's entries remain and the error
            // shows on the current card.
            s = shown ?? s;
            s.Show(InfoBarSeverity.Error, "Kaydedilemedi", ex.Message);
            s.Save.IsEnabled = true;
            return false;
        }
    }

    // ---------- section renderers ----------

    // Summary banner: teal text, wrapped so long sentences never bleed past it.
    private static TextBlock Summary(string text)
    {
        var t = Ui.Text(text, 14, FontWeights.SemiBold, "#0E7490");
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        return t;
    }

    /// <summary>
    /// Shared rounded container that every section uses to group related fields.
    /// </summary>
    private static Border Panel(UIElement child) => new()
    {
        Child = child, Padding = new Thickness(16, 14, 16, 16), CornerRadius = new CornerRadius(14),
        Background = Ui.B("#F6F9FC"), BorderBrush = Ui.B("#E3EDF5"), BorderThickness = new Thickness(1),
    };

    private Forms.Section Kuyu()
    {
        // Null when the response has no "kuyu" object; each read below then falls back to its ??
        // or default value.
        var kuyu = data?["kuyu"];
        var s = Forms.SectionCard("\uE9F5", "Kuyu pompası — otomatik çalışma",
            "Otomatik modda kuyunun depo seviyesine göre hangi yüzdede açılıp kapanacağı ve hangi saatlerde çalışabileceği.", "Saatleri kaydet", true);

        // Depo seviyesi eşikleri (startPct/stopPct) — her pompa ayrı satır;
        // mod farketmez, kaydedilir, otomatiğe geçince devreye girer.
        var pumps = kuyu?["pompalar"] as JsonArray;
        // The threshold panel appears only when the response lists at least one pump; the hour
        // panels below are always built.
        if (pumps is not null && pumps.Count > 0)
        {
            var esik = new StackPanel { Spacing = 12 };
            esik.Children.Add(Ui.Text("Depo seviyesine göre aç / kapat", 15, FontWeights.Bold, "#0C1929"));
            var info = Ui.Text(
                "Otomatik modda kuyu, depo seviyesi açılış yüzdesinin altına inince çalışır; kapanış yüzdesine gelince durur.",
                13, null, "#5A6B7D");
            info.TextWrapping = TextWrapping.Wrap;
            info.TextTrimming = TextTrimming.None;
            esik.Children.Add(info);

            // Each row keeps the pump number next to its two inputs, so the save handler can post
            // them without reading the JSON again.
            var rows = new List<(int Pompa, NumberBox StartPct, NumberBox StopPct)>();
            foreach (var p in pumps)
            {
                // A pump entry without a number is treated as pump 1.
                var pn = J.Int(p, "pompa") ?? 1;
                var start = Forms.Num(J.Int(p, "startPct") ?? 40, 1, 99, 1, 0, 150);
                var stop = Forms.Num(J.Int(p, "stopPct") ?? 90, 2, 100, 1, 0, 150);
                esik.Children.Add(Forms.Row(3,
                    new StackPanel
                    {
                        Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
                        Children = { Ui.Text(J.Str(p, "ad", "Kuyu"), 15, FontWeights.Bold, "#0C1929"),
                            Ui.Text(J.Str(p, "mod") == "manuel" ? "Şu an manuel — otomatiğe alınca kullanılır" : "Şu an otomatik", 12, null, "#5A6B7D") },
                    },
                    Forms.Field("Açılış seviyesi (%)", start, "Depo bu yüzdenin altına inince açılır"),
                    Forms.Field("Kapanış seviyesi (%)", stop, "Depo bu yüzdeye gelince kapanır")));
                // Rows are kept in the same order as the "pompalar" array.
                rows.Add((pn, start, stop));
            }

            // The current level line turns amber and appends "seviyeNot" when "seviyeHazir" is
            // false, e.g. a null level reads "Depo seviyesi şu an bilinmiyor · <note>".
            var depSev = J.Int(kuyu, "depoSeviye");
            var sevHazir = J.Bool(kuyu, "seviyeHazir");
            var level = Ui.Text((depSev is { } dp ? "Depo şu an %" + dp : "Depo seviyesi şu an bilinmiyor")
                + (sevHazir ? "" : " · " + J.Str(kuyu, "seviyeNot")), 12.5, FontWeights.SemiBold,
                sevHazir ? "#0E7490" : "#B45309");
            level.TextWrapping = TextWrapping.Wrap;
            level.TextTrimming = TextTrimming.None;
            esik.Children.Add(level);

            var save = Ui.ActionButton("Seviyeleri kaydet", "\uE74E", true);
            // This button lives outside the section's Actions row, so it is disabled here
            // directly; Render's read-only handling does not hide it.
            save.IsEnabled = CanEdit;
            save.Click += async (_, _) =>
            {
                // An empty box counts as 0, which the check below rejects because 0 is below 1.
                var vals = rows.Select(r => (Pompa: r.Pompa, Start: (int)(Forms.Val(r.StartPct) ?? 0), Stop: (int)(Forms.Val(r.StopPct) ?? 0))).ToList();
                // All pumps are checked before any post. For example 40/90 passes, while 90/40 or
                // 50/50 fails because start must be strictly below stop.
                if (vals.Any(v => v.Start < 1 || v.Stop > 100 || v.Start >= v.Stop))
                { s.Show(InfoBarSeverity.Warning, "Seviye hatalı", "Açılış seviyesi kapanış seviyesinden küçük olmalı (ör. %40'ta aç, %90'da kapat)."); return; }
                // One POST per pump, each awaited in turn; every successful Post rebuilds the page
                // from that response, and the first failure stops the rest so its error stays shown.
                foreach (var v in vals)
                    if (!await Post(s, new { id = Id, action = "esik", pompa = v.Pompa, startPct = v.Start, stopPct = v.Stop })) break;
            };
            esik.Children.Add(save);
            s.Body.Children.Add(Panel(esik));
        }
        // The summary text comes from the server, with "—" when it has none.
        s.Body.Children.Add(Summary("Özet: " + J.Str(kuyu, "summary", "—")));

        var allowOn = Forms.Toggle(J.Bool(kuyu, "allowEnabled"), "Etkin", "Kapalı");
        // Defaults are used only when the response lacks a time, e.g. no "allowFrom" shows 06:00.
        var allowFrom = Forms.Time(J.Str(kuyu, "allowFrom", "06:00"));
        var allowTo = Forms.Time(J.Str(kuyu, "allowTo", "18:00"));
        var allowPanel = new StackPanel { Spacing = 12 };
        allowPanel.Children.Add(Ui.Text("İzinli çalışma saati", 15, FontWeights.Bold, "#0C1929"));
        allowPanel.Children.Add(Forms.Row(3, Forms.Field("Durum", allowOn), Forms.Field("Açılış", allowFrom), Forms.Field("Kapanış", allowTo)));
        s.Body.Children.Add(Panel(allowPanel));

        var forbidOn = Forms.Toggle(J.Bool(kuyu, "forbidEnabled"), "Etkin", "Kapalı");
        var forbidFrom = Forms.Time(J.Str(kuyu, "forbidFrom", "17:30"));
        var forbidTo = Forms.Time(J.Str(kuyu, "forbidTo", "08:00"));
        var forbidPanel = new StackPanel { Spacing = 12 };
        forbidPanel.Children.Add(Ui.Text("Yasak saat (pompa açılmaz)", 15, FontWeights.Bold, "#0C1929"));
        forbidPanel.Children.Add(Forms.Row(3, Forms.Field("Durum", forbidOn), Forms.Field("Başlangıç", forbidFrom), Forms.Field("Bitiş", forbidTo, "Gece yarısını geçebilir (ör. 17:30 – 08:00).")));
        s.Body.Children.Add(Panel(forbidPanel));

        s.Save.Click += async (_, _) =>
        {
            // Every time box must pass Forms.IsTime before anything is sent, even when its toggle
            // is off.
            foreach (var t in new[] { allowFrom, allowTo, forbidFrom, forbidTo })
                if (!Forms.IsTime(t.Text)) { s.Show(InfoBarSeverity.Warning, "Saat hatalı", "Saatleri SS:DD biçiminde girin (ör. 06:00)."); return; }
            // Times are trimmed before posting; the two toggles are sent as their current on/off
            // state.
            await Post(s, new { id = Id, action = "kuyu",
                allowEnabled = allowOn.IsOn, allowFrom = allowFrom.Text.Trim(), allowTo = allowTo.Text.Trim(),
                forbidEnabled = forbidOn.IsOn, forbidFrom = forbidFrom.Text.Trim(), forbidTo = forbidTo.Text.Trim() }, null);
        };
        return s;
    }

    private Forms.Section Klor()
    {
        // All klor inputs fall back to their defaults when this node is missing.
        var klor = data?["klor"];
        var s = Forms.SectionCard("\uE9CA", "Klor pompası — dozaj programı",
            "Program tipine göre klor dozaj pompasının ne zaman ve ne kadar çalışacağını belirler.", "Programı kaydet", true);
        s.Body.Children.Add(Summary("Özet: " + J.Str(klor, "summary", "—")));

        // The master toggle defaults to on when the response has no "master" value.
        var master = Forms.Toggle(J.Bool(klor, "master", true), "Program aktif", "Program kapalı");
        // Each pair maps a server mode key to its button label; the SelectedIndex of the radio
        // buttons indexes this array.
        var modes = new[] { ("debimetre", "Debimetreli"), ("zamanli", "Zamanlı"), ("pompa_bagli", "Pompa bağlı") };
        var mode = new RadioButtons { MaxColumns = 3 };
        foreach (var (_, label) in modes) mode.Items.Add(label);
        var cur = J.Str(klor, "mode", "zamanli");
        // An unknown or missing mode gives index -1, which Math.Max turns into 0, so, for example,
        // mode "x" shows as Debimetreli rather than the "zamanli" default.
        mode.SelectedIndex = Math.Max(0, Array.FindIndex(modes, m => m.Item1 == cur));
        s.Body.Children.Add(Forms.Row(2, Forms.Field("Klor programı", master), Forms.Field("Program tipi", mode)));

        // Pulse count and run time for the flowmeter mode.
        var pulses = Forms.Num(J.Num(klor, "pulses") ?? 10, 1, 9999, 1, 0, 190);
        var pulseSec = Forms.Num(J.Num(klor, "pulseSec") ?? 12, 1, 600, 1, 0, 190);
        var debPanel = Panel(Forms.Row(2, Forms.Field("Pulse sayısı", pulses, "Debimetreden bu kadar pulse gelince dozaj başlar."),
                                           Forms.Field("Çalışma (sn / pulse)", pulseSec, "Her dozajda pompanın çalışacağı süre.")));

        var waitSec = Forms.Num(J.Num(klor, "waitSec") ?? 120, 1, 3600, 1, 0, 190);
        // Reads the same "pulseSec" value as the flowmeter run time but falls back to 14 instead
        // of 12; on save only one of the two inputs is sent, chosen by mode.
        var runSec = Forms.Num(J.Num(klor, "pulseSec") ?? 14, 1, 600, 1, 0, 190);   // single shared run time
        var pbContent = new StackPanel { Spacing = 10 };
        pbContent.Children.Add(Forms.Row(2, Forms.Field("Bekleme (sn)", waitSec), Forms.Field("Çalışma (sn)", runSec)));
        pbContent.Children.Add(Ui.Text("Kuyu pompası çalışırken: önce bekle, sonra dozaj çalıştır; pompa durunca klor da durur.", 12.5, null, "#5A6B7D"));

        // "Kuyuyu dahil et" — which supplier wells count toward the chlorine dose,
        // and how much each one weighs (max 5x).
        if (klor?["kuyular"] is JsonArray kuyular && kuyular.Count > 0)
        {
            var list = new StackPanel { Spacing = 10, Margin = new Thickness(0, 10, 0, 0) };
            list.Children.Add(Ui.Text("Bu depoya basan kuyular", 15, FontWeights.Bold, "#0C1929"));
            var note = Ui.Text("Klora katılan kuyulardan şu an çalışanların katsayıları toplanır, çalışma süresi bununla çarpılır. Örnek: iki kuyu da çalışıyorsa (1 + 1) çalışma süresi 2 katına çıkar. En fazla 5 kat.",
                12.5, null, "#5A6B7D");
            note.TextWrapping = TextWrapping.Wrap;
            note.TextTrimming = TextTrimming.None;
            list.Children.Add(note);
            // Each row keeps the well key from the response so the save can address that well.
            var kuyuRows = new List<(string Anahtar, ToggleSwitch Aktif, NumberBox Katsayi)>();
            foreach (var k in kuyular)
            {
                var aktif = Forms.Toggle(J.Bool(k, "aktif"), "Klora katılır", "Katılmaz");
                // The factor falls back to 1 (normal dose) when the response has none.
                var katsayi = Forms.Num(J.Num(k, "katsayi") ?? 1, 0.1, 5, 0.5, 1, 150);
                // Three states: true shows "çalışıyor", false shows "duruyor", and null shows "—".
                var calisiyor = J.NBool(k, "calisiyor");
                list.Children.Add(Forms.Row(3,
                    new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children =
                    {
                        Ui.Text(J.Str(k, "ad", "Kuyu"), 15, FontWeights.Bold, "#0C1929"),
                        Ui.Text(calisiyor == true ? "Şu an çalışıyor" : calisiyor == false ? "Şu an duruyor" : "—", 12, null,
                                calisiyor == true ? "#0E7490" : "#5A6B7D")
                    }},
                    Forms.Field("Durum", aktif),
                    Forms.Field("Doz katsayısı", katsayi, "1 = normal doz")));
                kuyuRows.Add((J.Str(k, "anahtar"), aktif, katsayi));
            }
            var saveKuyular = Ui.ActionButton("Kuyu ayarını kaydet", "", true);
            // Like the threshold button, this one sits outside Actions, so it is gated on CanEdit
            // here.
            saveKuyular.IsEnabled = CanEdit;
            saveKuyular.Click += async (_, _) =>
            {
                // An empty factor box is sent as 1.0.
                var sec = kuyuRows.Select(r => new { anahtar = r.Anahtar, aktif = r.Aktif.IsOn,
                    katsayi = Forms.Val(r.Katsayi) ?? 1.0 }).ToList();
                // The 0.1–5 range is checked here again before posting, e.g. a factor of 6 stops
                // the save with a warning.
                if (sec.Any(it => it.katsayi < 0.1 || it.katsayi > 5)) { s.Show(InfoBarSeverity.Warning, "Değer hatalı", "Doz katsayısı 0,1 ile 5 arasında olmalı."); return; }
                await Post(s, new { id = Id, action = "klor_kuyular", kuyular = sec }, null);
            };
            list.Children.Add(saveKuyular);
            pbContent.Children.Add(list);
        }
        // The well list is placed inside the pump-linked panel, so it is visible only in
        // "pompa_bagli" mode.
        var pbPanel = Panel(pbContent);

        // Daily time slots — capped at 12
        const int maxSlots = 12;
        // Live list of slot rows in screen order; adding, deleting and saving all work on this
        // list.
        var rows = new List<SlotRow>();
        var slotList = new StackPanel { Spacing = 10 };
        var add = Ui.ActionButton("Zaman dilimi ekle", "\uE710", false);
        // Local factory that builds one slot row, adds it to both rows and slotList, and refreshes
        // the add and delete buttons, so every row is created through it.
        SlotRow Row(string title, bool enabled, string from, string to, double work, double rest)
        {
            var row = new SlotRow
            {
                Title = Forms.Txt(title, 200, "ör. Gündüz, Gece", false),
                Enabled = new CheckBox { Content = "Aktif", IsChecked = enabled, MinWidth = 80 },
                From = Forms.Time(from), To = Forms.Time(to),
                Work = Forms.Num(work, 1, 600, 1, 0, 150), Rest = Forms.Num(rest, 0, 999, 1, 0, 150),
                Delete = Ui.ActionButton("Sil", "\uE74D", false),
            };
            // Title length is capped at 48 characters.
            row.Title.MaxLength = 48;

            var g = new Grid { ColumnSpacing = 12 };
            // Seven star columns weighted 1.4 : 0.7 : 0.8 : 0.8 : 1 : 1 : 0.7 out of 6.4, so the
            // name column gets about 22% of the width and the delete column about 11%.
            foreach (var w in new double[] { 1.4, 0.7, 0.8, 0.8, 1, 1, 0.7 })
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
            UIElement[] cells = { Forms.Field("Dilim adı", row.Title), Forms.Field("Durum", row.Enabled),
                Forms.Field("Başlangıç", row.From), Forms.Field("Bitiş", row.To),
                Forms.Field("Çalışma (sn)", row.Work), Forms.Field("Bekleme (dk)", row.Rest) };
            // Cells go into columns 0–5 in field order, and the delete button takes column 6.
            for (int i = 0; i < cells.Length; i++) { Grid.SetColumn((FrameworkElement)cells[i], i); g.Children.Add(cells[i]); }
            row.Delete.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(row.Delete, 6);
            g.Children.Add(row.Delete);

            row.View = Panel(g);
            // The handler captures this row object, so removing it affects only its own list entry
            // and panel.
            row.Delete.Click += (_, _) =>
            {
                // The guard repeats the rule that the disabled delete buttons already enforce: a
                // row is never removed when it is the last one.
                if (rows.Count <= 1) return;   // keep at least one slot
                rows.Remove(row);
                slotList.Children.Remove(row.View);
                RefreshDeleteButtons();
            };
            rows.Add(row);
            slotList.Children.Add(row.View);
            RefreshDeleteButtons();
            return row;
        }

        void RefreshDeleteButtons()
        {
            // The 12-slot cap is kept only by disabling the add button here; the add click handler
            // itself does not check the count.
            add.IsEnabled = rows.Count < maxSlots;          // no more than 12 slots
            // Re-run after every add and delete so that a single remaining row always has its
            // delete button disabled.
            foreach (var r in rows) r.Delete.IsEnabled = rows.Count > 1;   // keep at least one slot
        }

        // An empty or missing slot array still yields one default "Gündüz" row, so the list never
        // starts empty.
        if (klor?["slots"] is JsonArray arr && arr.Count > 0)
            foreach (var x in arr)
                Row(J.Str(x, "title"), J.Bool(x, "enabled"), J.Str(x, "from", "06:00"),
                    J.Str(x, "to", "17:00"), J.Num(x, "workSec") ?? 15, J.Num(x, "restMin") ?? 15);
        else Row("Gündüz", true, "06:00", "17:00", 15, 15);

        // Each click adds an 08:00–18:00 row named "Yeni dilim".
        add.Click += (_, _) => Row("Yeni dilim", true, "08:00", "18:00", 15, 15);

        var zStack = new StackPanel { Spacing = 10 };
        zStack.Children.Add(Ui.Text("Günlük zaman dilimleri (en fazla 12)", 15, FontWeights.Bold, "#0C1929"));
        zStack.Children.Add(slotList);
        zStack.Children.Add(add);

        s.Body.Children.Add(debPanel);
        s.Body.Children.Add(pbPanel);
        s.Body.Children.Add(zStack);

        void ResetPanels()
        {
            // Same index guard as above, so an unselected radio group counts as the first mode.
            var m = modes[Math.Max(0, mode.SelectedIndex)].Item1;
            // Exactly one of the three panels is visible, matching the selected mode.
            debPanel.Visibility = m == "debimetre" ? Visibility.Visible : Visibility.Collapsed;
            pbPanel.Visibility = m == "pompa_bagli" ? Visibility.Visible : Visibility.Collapsed;
            zStack.Visibility = m == "zamanli" ? Visibility.Visible : Visibility.Collapsed;
            // With the program off the panels are dimmed to half opacity but stay editable.
            debPanel.Opacity = pbPanel.Opacity = zStack.Opacity = master.IsOn ? 1 : 0.5;
        }
        mode.SelectionChanged += (_, _) => ResetPanels();
        master.Toggled += (_, _) => ResetPanels();
        // Called once so visibility is right before any event fires.
        ResetPanels();

        // Every save sends the full program: the mode, the pulse, wait and run values, and all
        // slot rows.
        s.Save.Click += async (_, _) =>
        {
            var cur = modes[Math.Max(0, mode.SelectedIndex)].Item1;
            // All slot rows are validated whatever the mode, because the slots are always sent;
            // the first bad row stops the save.
            foreach (var row in rows)
            {
                if (!Forms.IsTime(row.From.Text) || !Forms.IsTime(row.To.Text))
                { s.Show(InfoBarSeverity.Warning, "Saat hatalı", "Başlangıç ve bitiş saati gerekli (SS:DD)."); return; }
                // Work must be 1–600 s and rest 0–999 min; an empty box (null) fails as well.
                var w = Forms.Val(row.Work); if (w is null || w < 1 || w > 600)
                { s.Show(InfoBarSeverity.Warning, "Değer hatalı", "Çalışma süresi 1–600 sn arasında olmalıdır."); return; }
                var rest = Forms.Val(row.Rest); if (rest is null || rest < 0 || rest > 999)
                { s.Show(InfoBarSeverity.Warning, "Değer hatalı", "Bekleme 0–999 dk arasında olmalıdır."); return; }
            }
            await Post(s, new
            {
                id = Id, action = "klor", master = master.IsOn, mode = cur,
                pulses = (int)(Forms.Val(pulses) ?? 10),
                pulseSec = (int)(cur == "pompa_bagli" ? Forms.Val(runSec) ?? 14 : Forms.Val(pulseSec) ?? 12),
                waitSec = (int)(Forms.Val(waitSec) ?? 120),
                slots = rows.Select(x => new { title = x.Title.Text.Trim(),
                    enabled = x.Enabled.IsChecked == true, from = x.From.Text.Trim(), to = x.To.Text.Trim(),
                    workSec = (int)(Forms.Val(x.Work) ?? 15), restMin = (int)(Forms.Val(x.Rest) ?? 15) }).ToList(),
            });
        };
        return s;
    }

    /// <summary>
    /// Builds one calibration card per depot and one for the well. Entering a litre value updates
    /// only that flowmeter, and each reset button posts a confirmed counter reset.
    /// </summary>
    private Forms.Section Debimetre()
    {
        // One calibration field per debimetre ("100 pulses = how many litres?")
        // plus a reset button next to each.
        Border Card(string title, string summary, string meta, TextBox box, Button reset)
        {
            var head = new Grid();
            var left = new StackPanel();
            left.Children.Add(Ui.Text(title, 16, FontWeights.Bold, "#0C1929"));
            left.Children.Add(Ui.Text(meta, 12.5, null, "#5A6B7D"));
            head.Children.Add(left);
            // The badge shows a warning tone only when the server summary starts with "Kalibrasyon
            // yapılmadı"; any other text is shown as ok.
            var pill = Forms.Badge(summary, summary.StartsWith("Kalibrasyon yapılmadı") ? "warn" : "ok");
            pill.HorizontalAlignment = HorizontalAlignment.Right;
            head.Children.Add(pill);

            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            line.Children.Add(new TextBlock { Text = "100 pulse =", FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(box);
            line.Children.Add(new TextBlock { Text = "litre", FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.B("#5A6B7D") });
            line.Children.Add(reset);

            var body = new StackPanel { Spacing = 12 };
            body.Children.Add(head);
            body.Children.Add(line);
            return Panel(body);
        }

        var deb = data?["debimetre"];
        // Input boxes start empty and show the current value only as placeholder text, so an
        // untouched box means no change.
        var s = Forms.SectionCard("\uE81C", "Debimetre kalibrasyonu",
            "100 pulse kaç litre? Değeri girip kaydedin; boş bırakılan alanlar değişmez.", "Debimetre kalibrasyonunu kaydet", true);

        // Pairs each depot's server index with its input box, which is later used to build the
        // request list.
        var inputs = new List<(int Index, TextBox Amount)>();
        TextBox? wellBox = null;

        // Depot inputs are built only for roles that show depots, so a well-only device never
        // sends depot items.
        if (ShowDepot && deb?["depots"] is JsonArray depots)
            foreach (var d in depots)
            {
                // A depot without an index is addressed as index 0.
                int idx = J.Int(d, "index") ?? 0;
                string name = J.Str(d, "name", "Depo");
                var cur = J.Num(d, "per100");
                // The placeholder shows the current value, e.g. a per100 of 12.4 reads "Mevcut: "
                // followed by that value.
                var box = Forms.Txt("", 140, cur is null ? "ör. 12.4" : "Mevcut: " + Fmt.N(cur, 2), true);
                inputs.Add((idx, box));
                var reset = Ui.ActionButton("Sayacı sıfırla", "\uE72C", false);
                // The reset is posted only after the confirmation dialog is accepted, and targets
                // this depot by its index.
                reset.Click += async (_, _) => await Post(s, new { id = Id, action = "debimetre_reset", target = "depot", depotIndex = idx }, name + " toplam çıkan su sayacı sıfırlansın mı?");
                s.Body.Children.Add(Card(name, J.Str(d, "summary"), "Konfig " + (J.Int(d, "konfigId") ?? 1) + " · Toplam " + J.Str(d, "totalLabel", "—"), box, reset));
            }

        if (ShowWell && deb?["well"] is { } well)
        {
            var cur = J.Num(well, "per100");
            // wellBox stays null when there is no well node or the role hides wells, and the save
            // treats that as an empty well value.
            wellBox = Forms.Txt("", 140, cur is null ? "ör. 55.0" : "Mevcut: " + Fmt.N(cur, 2), true);
            var reset = Ui.ActionButton("Sayacı sıfırla", "\uE72C", false);
            reset.Click += async (_, _) => await Post(s, new { id = Id, action = "debimetre_reset", target = "well" }, "Kuyu debimetre toplam sayacı sıfırlansın mı?");
            s.Body.Children.Add(Card("Kuyu debimetresi", J.Str(well, "summary"), "Konfig " + (J.Int(well, "konfigId") ?? 1) + " · Toplam " + J.Str(well, "totalLabel", "—"), wellBox, reset));
        }

        var resetAll = Ui.ActionButton("Tüm depo sayaçlarını sıfırla", "\uE72C", false);
        resetAll.Click += async (_, _) => await Post(s, new { id = Id, action = "debimetre_reset", target = "all_depots" }, "Tüm depoların toplam çıkan su sayacı sıfırlansın mı?");
        // The button is created in every case but added only when depots are shown.
        if (ShowDepot) s.Actions.Children.Add(resetAll);   // well-only rol has no depot sayaçlar

        s.Save.Click += async (_, _) =>
        {
            // Blank boxes are skipped. Commas become dots, so "12,4" is sent as "12.4", and the
            // text is sent as a string rather than parsed here.
            var items = inputs
                .Where(i => i.Amount.Text.Trim() != "")
                .Select(i => new { index = i.Index, litre = i.Amount.Text.Trim().Replace(',', '.') })
                .ToList();
            string wellAmount = wellBox?.Text.Trim().Replace(',', '.') ?? "";
            // At least one non-blank value, depot or well, is required before posting.
            if (items.Count == 0 && wellAmount == "")
            { s.Show(InfoBarSeverity.Warning, "Değer girin", "En az bir debimetre için litre değeri girin (100 pulse = ? L)."); return; }
            // An empty well value is sent as null.
            await Post(s, new { id = Id, action = "debimetre", depots = items, wellLitre = wellAmount == "" ? null : wellAmount }, null);
        };
        return s;
    }

    // Kalibrasyon — depot level calibration panel: per-depot live readings and
    // a calibrate button, taken while the sensor is measuring right now.
    private Forms.Section Kalibrasyon()
    {
        // Depot cards come only from "kalibrasyon.depots"; no well card is built here.
        var kal = data?["kalibrasyon"];
        var s = Forms.SectionCard("\uE7B3", "Seviye kalibrasyonu",
            "Tank boşken \"Boşken\", belirli bir doluluktayken \"Doluyken\" kalibrasyonu yapın. Önce boş kalibrasyon gerekir.", "Kaydet", false);

        // Builds one depot's card: status badge, live readings, the server message and a calibrate
        // button that opens the Calibrate dialog.
        UIElement DepotCard(string title, JsonNode? x, string target, int depotIndex)
        {
            var status = J.Str(x, "status", "idle");
            // Maps status to a badge tone; any unlisted status, including the default "idle", is
            // neutral.
            var tone = status switch { "success" => "ok", "pending" => "warn", "error" => "danger", _ => "neutral" };

            var head = new Grid();
            head.Children.Add(Ui.Text(title, 16, FontWeights.Bold, "#0C1929"));
            var badge = Forms.Badge(J.Str(x, "statusLabel", "Hazır"), tone);
            badge.HorizontalAlignment = HorizontalAlignment.Right;
            head.Children.Add(badge);

            var adc = J.Int(x, "levelAdc");
            var point = J.Int(x, "pointPct");
            // ADC → sensor current (3.3 V reference, 12-bit, 150 Ω shunt)
            double? ma = adc is { } v ? v * 3.3 / 4095 / 150 * 1000 : null;
            // Without an ADC value the cell shows "—" and the computed current is not used.
            var raw = adc is not null ? adc + "  ·  " + Fmt.N(ma, 1) + " mA" : "—";

            var values = Forms.Row(3,
                Forms.Field("Anlık seviye", Ui.Text(J.Str(x, "levelLabel", "—"), 18, FontWeights.Bold, "#0C1929")),
                Forms.Field("Ham ADC · sensör", Ui.Text(raw, 18, FontWeights.Bold, "#0C1929")),
                Forms.Field("Referans doluluk", Ui.Text(point is not null ? "%" + point : "—", 18, FontWeights.Bold, "#0C1929")));

            var body = new StackPanel { Spacing = 12 };
            body.Children.Add(head);
            body.Children.Add(values);

            var message = J.Str(x, "message");
            // The message line is added only when the server sends non-empty text.
            if (message != "")
            {
                var t = Ui.Text(message, 12.5, null, "#5A6B7D");
                t.TextWrapping = TextWrapping.Wrap;
                t.TextTrimming = TextTrimming.None;
                body.Children.Add(t);
            }

            var btn = Ui.ActionButton("Kalibre et", "\uE7B3", true);
            // The button is disabled while a calibration is pending and for read-only users, so a
            // second request cannot start before the first settles.
            btn.IsEnabled = status != "pending" && CanEdit;
            btn.Click += async (_, _) => await Calibrate(s, title, target, depotIndex);
            body.Children.Add(btn);
            return Panel(body);
        }

        // Tanklar yan yana iki sütunda
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var cards = new List<UIElement>();
        if (kal?["depots"] is JsonArray depots)
            foreach (var d in depots)
                cards.Add(DepotCard(J.Str(d, "name", "Depo"), d, "depot", J.Int(d, "index") ?? 0));

        // Cards fill two columns row by row; with five cards they go to (row 0, col 0), (0, 1),
        // (1, 0), (1, 1), (2, 0).
        for (int i = 0; i < cards.Count; i++)
        {
            // A row definition is added on every even index, which gives ceil(count / 2) rows,
            // e.g. 3 rows for 5 cards.
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn((FrameworkElement)cards[i], i % 2);
            Grid.SetRow((FrameworkElement)cards[i], i / 2);
            grid.Children.Add(cards[i]);
        }

        s.Body.Children.Add(grid);
        // Matches the 4-second calTimer, whose quiet reloads rebuild this section from fresh data.
        s.Body.Children.Add(Ui.Text("Durum 4 saniyede bir otomatik yenilenir.", 12, null, "#5A6B7D"));
        return s;
    }

    // Depo boşaltılamıyorsa: önce "Depo boşaltılamıyor" ile sensörün sıfır seviyesini
    // (en düşük çıkış) boş kabul et; sonra "Doluyken" ile bugünkü doluluğu gir.
    // Boşaltma yapmadan daha doğru sonuç için "İkinci nokta" ile farklı bir
    // dolulukta ikinci ölçüm alınır.
    private async Task Calibrate(Forms.Section s, string title, string target, int depotIndex)
    {
        // The item order fixes the meaning of SelectedIndex, which the hint switch and the mode
        // key mapping below both rely on.
        var mode = new RadioButtons { Header = "Kalibrasyon tipi" };
        mode.Items.Add("Boşken (tank boş)");
        mode.Items.Add("Doluyken (bilinen doluluk)");
        // Items 2–4 are added only for target "depot"; this page calls Calibrate only for depot
        // cards.
        if (target == "depot")
        {
            mode.Items.Add("Depo boşaltılamıyor — sensörün sıfırını (4 mA) boş kabul et");
            mode.Items.Add("İkinci nokta — farklı bir dolulukta (boşaltmadan, en doğru)");
            mode.Items.Add("Ters sensör — 4 mA = %100 dolu, 20 mA = %0 boş");
        }
        mode.SelectedIndex = 0;
        // Starts at 60 and is shown only for the modes that need a fill percentage.
        var pct = Forms.Num(60, 1, 99, 1, 0, 190);
        var pctField = Forms.Field("Şu an yaklaşık kaç % dolu?", pct);
        pctField.Visibility = Visibility.Collapsed;
        var hint = Ui.Text("", 12.5, null, "#5A6B7D");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.TextTrimming = TextTrimming.None;
        hint.MaxWidth = 420;   // dialog width

        void RefreshMode()
        {
            // Indexes 1 and 3 are the two modes that ask for the current fill percentage.
            bool full = mode.SelectedIndex is 1 or 3;   // "Doluyken" ve "İkinci nokta"
            pctField.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
            hint.Text = mode.SelectedIndex switch
            {
                1 => "Deponun şu anki doluluğunu girin. Önce boş değeri kaydedilmiş olmalı (Boşken veya 4 mA seçeneği).",
                2 => "Depoyu boşaltmadan başlamak için: sensörün en düşük çıkışı (4 mA) boş kabul edilir. Sonra tekrar \"Kalibre et\" → \"Doluyken\" ile bugünkü doluluğu girin. Bu tahmini bir ayardır; sonra \"İkinci nokta\" ile düzeltin.",
                3 => "Depo, ilk \"Doluyken\" kaydından en az %10 farklı bir doluluktayken (ör. sabah daha boş, akşam daha dolu) şu anki doluluğu girin. Program iki noktadan boş değerini kendisi hesaplar; sensör ters çalışsa da doğru olur.",
                4 => "Depo üstündeki ultrasonik sensör suya olan mesafeyi ölçer: su yükseldikçe akım düşer. Sensör aralığı yüzdeye ters çevrilir: 4 mA = %100 (dolu), 20 mA = %0 (boş). Değer girmeye gerek yok.",
                _ => "Tank tamamen boşken basın; o anki sensör değeri boş olarak kaydedilir.",
            };
        }
        mode.SelectionChanged += (_, _) => RefreshMode();
        // Called once so the hint and field match the default first mode when the dialog opens.
        RefreshMode();

        var content = new StackPanel { Spacing = 14, MinWidth = 380 };
        content.Children.Add(mode);
        content.Children.Add(pctField);
        content.Children.Add(hint);

        var dlg = new ContentDialog
        {
            Title = "Seviye kalibrasyonu — " + title,
            Content = content,
            PrimaryButtonText = "Kalibre et",
            CloseButtonText = "İptal",
            DefaultButton = ContentDialogButton.Primary,
        };
        dlg.XamlRoot = XamlRoot;
        // Cancelling or closing the dialog posts nothing.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        // 4 mA ve ters-sensör türleri doluluk istemez
        bool needsPct = mode.SelectedIndex is 1 or 3;
        // An empty percentage box becomes 0, which fails the range check when a percentage is
        // required.
        int knownPct = (int)(Forms.Val(pct) ?? 0);
        // Only indexes 1 and 3 enforce 1–99, e.g. 0 or 100 is rejected there; the other modes skip
        // this check.
        if (needsPct && (knownPct < 1 || knownPct > 99))
        { s.Show(InfoBarSeverity.Warning, "Değer hatalı", "Referans doluluk %1–%99 arasında olmalıdır."); return; }

        // Maps the dialog index to the server mode: 0 empty, 1 point, 2 empty_4ma, 3 point2, 4
        // ters_4_20.
        string tip = mode.SelectedIndex switch { 1 => "point", 2 => "empty_4ma", 3 => "point2", 4 => "ters_4_20", _ => "empty" };
        // knownPct is sent in every mode, carrying the box's value (60 unless changed) even for
        // modes that ignore it.
        await Post(s, new { id = Id, action = "kalibrasyon", target, depotIndex = depotIndex,
            mode = tip, knownPct }, null);
    }

    // "İstasyon konumu": code/name shown read-only, plus the
    // province/district/settlement picker.
    private Forms.Section Konum()
    {
        // The device node gives both the read-only code, name and location and the picker's
        // starting selection.
        var dev = data?["device"];
        var s = Forms.SectionCard("\uE707", "İstasyon konumu",
            "İl, ilçe ve köy / mahalle listeden seçilir (yalnız admin).", "Konumu kaydet", true);

        s.Body.Children.Add(Forms.Row(3,
            Forms.Field("İstasyon kodu", Ui.Text(J.Str(dev, "code", "—"), 16, FontWeights.Bold, "#0C1929")),
            Forms.Field("Ad", Ui.Text(J.Str(dev, "name", "—"), 16, FontWeights.Bold, "#0C1929")),
            Forms.Field("Kayıtlı konum", Ui.Text(J.Str(dev, "location", "—"), 14, FontWeights.SemiBold, "#0C1929"))));

        // The picker receives the tree that KeepTree keeps alive across slim responses, with the
        // device's current province, district and settlement as the starting choice.
        var picker = new LocationPicker(data?["tree"],
            J.Str(dev, "province"), J.Str(dev, "district"), J.Str(dev, "settlement"));
        s.Body.Children.Add(picker.View());

        s.Save.Click += async (_, _) =>
        {
            // All three parts must be non-empty before anything is posted; for the settlement its
            // label is sent.
            if (picker.ProvinceKey == "" || picker.DistrictKey == "" || picker.SettlementLabel == "")
            { s.Show(InfoBarSeverity.Warning, "Eksik seçim", "İl, ilçe ve köy / mahalle seçin."); return; }
            await Post(s, new { id = Id, action = "konum",
                province = picker.ProvinceKey, district = picker.DistrictKey, settlement = picker.SettlementLabel }, null);
        };
        return s;
    }

    /// <summary>
    /// One time-slot row built by the Row factory in Klor. Every field is assigned there, and View
    /// only after the grid is built, which is what the null! initialisers rely on.
    /// </summary>
    private sealed class SlotRow
    {
        public Border View = null!;
        public TextBox Title = null!;
        public TextBox From = null!;
        public TextBox To = null!;
        public CheckBox Enabled = null!;
        public NumberBox Work = null!;
        public NumberBox Rest = null!;
        public Button Delete = null!;
    }
}
