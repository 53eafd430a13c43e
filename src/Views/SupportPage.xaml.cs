/*
 * Drives a support desk page that fetches ticket metadata once, then loads a filtered ticket list,
 * renders KPI counts and ticket cards, and fills the right-hand panel with either one ticket's
 * detail or a new-ticket form. Navigation fetches meta first, and filters, selects and form
 * defaults all read from it, so nothing else runs if that fetch fails. The fields listData, status
 * and openId are shared state: LoadListAsync replaces listData for the current status filter, and
 * RenderList reads openId to highlight the open ticket. Every successful post (create, status
 * change, reply) reloads the list and then reopens the ticket with a success message, so the
 * detail panel is rebuilt from the server's data. Attachments are picked locally, sent as base64
 * inside the JSON body, and downloaded to a temp folder to be opened with the default app.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Obdavel.Scada.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;

namespace Obdavel.Scada.Views;

/// <summary>Destek merkezi (talep aç / takip et) + (yönetici) tüm talepleri.</summary>
public sealed partial class SupportPage : Page
{
    /// <summary>
    /// POST target for create, status and reply actions; GET calls build the same path with their
    /// own query string.
    /// </summary>
    private const string Endpoint = "api/mobile/support.php";
    /// <summary>
    /// meta is fetched once per navigation and holds the status, category, priority and contact
    /// option maps plus form defaults; listData is the last successful list response and stays
    /// unchanged when a reload fails.
    /// </summary>
    private JsonNode? meta, listData;
    /// <summary>
    /// Holds a status key from meta, or "all"; it is sent as the list query's status parameter and
    /// decides which filter button is drawn active.
    /// </summary>
    private string status = "all";            // liste durum filtresi
    private int? openId;                       // detay paneli açık talep
    /// <summary>
    /// One InfoBar reused for success messages after a post and for file-open errors; clearing
    /// DetailHost detaches it, so it is re-added whenever it is shown again.
    /// </summary>
    private readonly InfoBar flash = new() { IsOpen = false, IsClosable = true };

    public SupportPage() => InitializeComponent();

    private bool CanManage => J.Bool(meta, "canManage");
    /// <summary>
    /// Decides only what the page offers (hiding the new-ticket button, empty-list wording);
    /// whether status and staff-reply controls appear comes from the server's canManage flag.
    /// </summary>
    private static bool IsAdmin => App.Hub.User?.Role == "admin";

    /// <summary>
    /// async void because it is a navigation override; exceptions from LoadListAsync and
    /// OpenTicketAsync are caught inside them, while the meta fetch is guarded here.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        var addBtn = Ui.ActionButton("Yeni destek talebi", "\uE710", accent: true);
        addBtn.Click += (_, _) => OpenNew();
        var refreshBtn = Ui.ActionButton("Yenile", "\uE72C");
        refreshBtn.Click += async (_, _) => await LoadListAsync();
        Head.Children.Add(Ui.Hero("\uE897", "Destek", "Arıza ve isteklerinizi iletin; yanıtları ve durum değişikliklerini buradan takip edin.", addBtn, refreshBtn));

        // Demo and logged-out sessions get only the notice card; the early return leaves meta null
        // and skips every server call.
        if (App.Hub.IsDemoMode || App.Hub.State == HubState.LoggedOut)
        {
            addBtn.Visibility = Visibility.Collapsed;
            refreshBtn.Visibility = Visibility.Collapsed;
            // NaN clears the fixed 380 width so the notice card stretches across the list column.
            ListHost.Width = double.NaN;
            ListHost.Children.Add(Forms.LiveRequired("Destek talepleri"));
            return;
        }
        addBtn.Visibility = IsAdmin ? Visibility.Collapsed : Visibility.Visible; // yöneticiler talep açmaz

        // Meta failure ends setup: no filters, KPIs or list are built, because they all depend on
        // meta's maps.
        try { meta = await App.Hub.Api.GetAsync(Endpoint + "?action=meta"); }
        catch (Exception exc) { ListHost.Children.Add(Forms.SectionCard("\uE7BA", "Destek bilgisi alınamadı", exc.Message).Card); return; }

        BuildFilters();
        await LoadListAsync();

        // A positive int navigation parameter jumps straight to that ticket after the list loads,
        // so its row is found and highlighted.
        if (e.Parameter is int id and > 0) { await OpenTicketAsync(id); return; }
        // Runs after the first load with the "all" filter, so an empty Tickets list means the user
        // has no tickets at all.
        if (!IsAdmin && Tickets.Count == 0) OpenNew();      // ilk açılışta talep yoksa formu göster
    }

    /// <summary>
    /// Rebuilt from listData on every access, so callers get a fresh list; a missing or non-array
    /// "tickets" node yields an empty list.
    /// </summary>
    private List<JsonNode> Tickets => (listData?["tickets"] as JsonArray)?.OfType<JsonNode>().ToList() ?? new();
    /// <summary>
    /// Turns a JSON object such as {"acik":"Açık"} into (key, label) pairs in the object's property
    /// order; a null value uses the key as its label, and a non-object yields nothing.
    /// </summary>
    private static IEnumerable<(string key, string label)> Dict(JsonNode? n) =>
        n is JsonObject o ? o.Select(kv => (kv.Key, kv.Value?.ToString() ?? kv.Key)) : Enumerable.Empty<(string, string)>();

    /// <summary>
    /// Maps a server status key to a badge tone name; any other key, including "kapali" or null,
    /// gets "neutral".
    /// </summary>
    static string StatusTone(string? s) => s switch { "acik" => "warn", "inceleniyor" => "info", "yanit_bekliyor" => "accent", "cozuldu" => "ok", _ => "neutral" };
    static string PriorityTone(string? p) => p switch { "acil" => "danger", "yuksek" => "warn", "normal" => "info", _ => "neutral" };

    /// <summary>
    /// Parses with the invariant culture and reformats as day.month.year hour:minute using Fmt.TR;
    /// text that does not parse is shown as received, and null becomes an empty string.
    /// </summary>
    private static string Dt(string? s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd.MM.yyyy HH:mm", Fmt.TR) : s ?? "";

    /// <summary>
    /// Rebuilds the segmented filter row with "all" first and then each status from meta; it is
    /// called again after a ticket is created so the active button matches the reset filter.
    /// </summary>
    private void BuildFilters()
    {
        FilterHost.Children.Clear();
        var opts = new List<(string key, string label)> { ("all", "Tümü") };
        opts.AddRange(Dict(meta?["statuses"]));
        foreach (var (key, label) in opts)
        {
            var b = Ui.CtlButton(label);
            b.Tag = key;
            Ui.SetActive(b, key == status, "seg");
            // Each button's Tag holds its key, so after a click every button is re-marked by
            // comparing Tag with the new status before the list reloads.
            b.Click += async (_, _) => { status = key; foreach (var c in FilterHost.Children.OfType<Button>()) Ui.SetActive(c, (string)c.Tag == status, "seg"); await LoadListAsync(); };
            FilterHost.Children.Add(b);
        }
    }

    /// <summary>
    /// On success KPIs and the list are redrawn together; on failure only the list area shows the
    /// error, leaving KPIs and listData from the previous load.
    /// </summary>
    private async Task LoadListAsync()
    {
        // The status key is escaped so any key from meta stays a single query value. A reply for a
        // filter the user has since left is dropped.
        var st = status;
        try { var d = await App.Hub.Api.GetAsync(Endpoint + "?action=list&status=" + Uri.EscapeDataString(st)); if (st != status) return; listData = d; }
        catch (Exception ex)
        {
            if (st != status) return;
            ListHost.Children.Clear();
            ListHost.Children.Add(Forms.SectionCard("\uE7BA", "Talepler alınamadı", ex.Message).Card);
            return;
        }
        RenderKpis();
        RenderList();
    }

    private void RenderKpis()
    {
        KpiHost.Children.Clear();
        // Counts are read from the list response's stats object by key; a missing stats node or
        // key shows 0 instead of failing.
        var s = listData?["stats"];
        (string label, string key, string glyph, string color)[] items =
        {
            ("Toplam", "toplam", "\uE8FD", "#0891B2"),
            ("Açık", "acik", "\uE7BA", "#D97706"),
            ("İnceleniyor", "inceleniyor", "\uE721", "#2563EB"),
            ("Yanıt bekliyor", "yanit_bekliyor", "\uE8BD", "#7C3AED"),
            ("Çözüldü", "cozuldu", "\uE73E", "#059669"),
        };
        var row = new List<UIElement>();
        foreach (var (label, key, glyph, color) in items)
        {
            var kpi = Ui.Kpi(label, glyph, color);
            kpi.Value.Text = (J.Int(s, key) ?? 0).ToString(Fmt.TR);
            row.Add(kpi.Card);
        }
        // Five KPI cards are placed in one row sized for five.
        KpiHost.Children.Add(Forms.Row(5, row.ToArray()));
    }

    /// <summary>
    /// Fully rebuilds the list column each time; it is also called when openId changes, just to
    /// move the highlight.
    /// </summary>
    private void RenderList()
    {
        ListHost.Children.Clear();
        var ts = Tickets;
        var head = new Grid();
        head.Children.Add(Ui.SectionTitle("\uE8FD", "Talepler"));
        // The badge counts the tickets returned for the current filter, not the total in the KPI
        // row.
        var count = Forms.Badge($"{ts.Count} kayıt", "neutral"); count.HorizontalAlignment = HorizontalAlignment.Right;
        head.Children.Add(count);
        ListHost.Children.Add(head);

        // The empty-state hint differs by role because administrators are never offered the
        // new-ticket button.
        if (ts.Count == 0)
        {
            var empty = new StackPanel { Spacing = 6 };
            empty.Children.Add(Ui.Icon("\uE8FD", 26, "#5A6B7D"));
            empty.Children.Add(Ui.Text("Bu filtrede talep yok.", 14, FontWeights.SemiBold, "#0C1929"));
            empty.Children.Add(Ui.Text(IsAdmin ? "Yeni talepler geldiğinde burada listelenir." : "Yeni destek talebi oluşturabilirsiniz.", 12.5, null, "#5A6B7D"));
            ListHost.Children.Add(Ui.Card(empty));
            return;
        }

        foreach (var t in ts)
            ListHost.Children.Add(TicketRow(t));
    }

    /// <summary>
    /// Builds one clickable ticket card; tapping it opens that ticket's detail, which also redraws
    /// the list so this card gets the open style.
    /// </summary>
    private UIElement TicketRow(JsonNode t)
    {
        // A missing id becomes 0, which then never matches a positive openId, so such a row never
        // shows as open.
        var id = J.Int(t, "id") ?? 0;
        var open = openId == id;
        var sp = new StackPanel { Spacing = 6 };
        var top = new Grid();
        top.Children.Add(Ui.Text(J.Str(t, "ticketNo", ""), 12, FontWeights.Bold, "#0E7490"));
        var badge = Forms.Badge(J.Str(t, "statusLabel", ""), StatusTone(J.Str(t, "status")));
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        top.Children.Add(badge);
        sp.Children.Add(top);
        var subj = Ui.Text(J.Str(t, "subject", ""), 15, FontWeights.Bold, "#0C1929");
        subj.TextWrapping = TextWrapping.Wrap; subj.MaxLines = 2;
        sp.Children.Add(subj);
        var tags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        tags.Children.Add(Forms.Badge(J.Str(t, "priorityLabel", ""), PriorityTone(J.Str(t, "priority"))));
        tags.Children.Add(Forms.Badge(J.Str(t, "categoryLabel", ""), "neutral"));
        sp.Children.Add(tags);
        var who = J.Str(t, "contactName", ""); var dev = J.Str(t, "deviceName", "");
        // Date, contact name and station are joined with " · ", and empty parts are dropped with
        // their separator; with no contact or station the line shows only the date.
        sp.Children.Add(Ui.Text(Dt(J.Str(t, "createdAt")) + (who != "" ? " · " + who : "") + (dev != "" ? " · " + dev : ""), 12, null, "#5A6B7D"));

        // The open ticket gets a tinted fill, a different border colour and a 2-pixel border;
        // other rows use a 1-pixel border.
        var card = new Border { Child = sp, Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(14),
            Background = Ui.B(open ? "#ECFEFF" : "#FFFFFF"), BorderBrush = Ui.B(open ? "#67E8F9" : "#E3EDF5"), BorderThickness = new Thickness(open ? 2 : 1) };
        UIElement row = Ui.Clickable(card);
        row.Tapped += async (_, _) => await OpenTicketAsync(id);
        return row;
    }

    // ---- Talep detayı --------------------------------------------------
    private async Task OpenTicketAsync(int id, string? message = null)
    {
        // openId is set and the list redrawn before the fetch, so the highlight moves at once
        // while the placeholder card is shown.
        openId = id;
        RenderList();
        DetailHost.Children.Clear();
        DetailHost.Children.Add(Ui.Card(Ui.Text("Talep yükleniyor…", 14, null, "#5A6B7D"), 22));

        JsonNode? data;
        // On failure the placeholder is replaced by an error card and openId keeps the new id, so
        // the list keeps highlighting the ticket that failed to open.
        // A reply that arrives after another ticket or the new-ticket form was opened is dropped.
        try { data = await App.Hub.Api.GetAsync(Endpoint + "?action=get&id=" + id); if (openId != id) return; }
        catch (Exception ex) { if (openId != id) return; DetailHost.Children.Clear(); DetailHost.Children.Add(Forms.SectionCard("\uE7BA", "Talep açılamadı", ex.Message).Card); return; }

        DetailHost.Children.Clear();
        // A message is passed only by callers that have just posted successfully; it is shown at
        // the top of the rebuilt panel through the shared flash bar.
        if (message != null)
        {
            flash.Severity = InfoBarSeverity.Success; flash.Title = "Tamam"; flash.Message = message; flash.IsOpen = true;
            DetailHost.Children.Add(flash);
        }
        var t = data!["ticket"]!;
        // Management rights come from this ticket response, not from meta, so the status card and
        // staff checkbox follow what the server allows for this ticket.
        bool canManage = J.Bool(data, "canManage");

        var left = new StackPanel { Spacing = 10 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(Forms.Badge(J.Str(t, "ticketNo", ""), "dark"));
        head.Children.Add(Forms.Badge(J.Str(t, "statusLabel", ""), StatusTone(J.Str(t, "status"))));
        head.Children.Add(Forms.Badge("Öncelik: " + J.Str(t, "priorityLabel", ""), PriorityTone(J.Str(t, "priority"))));
        head.Children.Add(Forms.Badge(J.Str(t, "categoryLabel", ""), "neutral"));
        left.Children.Add(head);
        var title = Ui.Text(J.Str(t, "subject", ""), 22, FontWeights.Bold, "#0C1929"); title.TextWrapping = TextWrapping.Wrap;
        left.Children.Add(title);
        left.Children.Add(Ui.Text("Oluşturuldu " + Dt(J.Str(t, "createdAt")) + " · Güncellendi " + Dt(J.Str(t, "updatedAt"))
            + (J.Str(t, "deviceName").Length > 0 ? " · İstasyon: " + J.Str(t, "deviceName") : ""), 12.5, null, "#5A6B7D"));
        var body = new TextBlock { Text = J.Str(t, "body", ""), FontSize = 14.5, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
            Foreground = Ui.B("#0C1929"), LineHeight = 22 };
        left.Children.Add(new Border { Child = body, Padding = new Thickness(16, 14, 16, 14), CornerRadius = new CornerRadius(12), Background = Ui.B("#F7FAFC"), BorderBrush = Ui.B("#E6EEF5"), BorderThickness = new Thickness(1) });

        // Attachments arrive as a separate "files" array in the ticket response; a missing array
        // is treated as no files.
        var files = (data["files"] as JsonArray)?.OfType<JsonNode>().ToList() ?? new();
        if (files.Count > 0)
        {
            var filesRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var f in files)
            {
                int fid = J.Int(f, "id") ?? 0;
                string fname = J.Str(f, "name", "");
                // Size is read in bytes and shown in whole kilobytes with no decimals, e.g. 5120
                // bytes shows as "5 KB".
                double kb = (J.Num(f, "size") ?? 0) / 1024d;
                // A MIME type starting with "image/" picks one icon and anything else the other;
                // the label carries the file name and size.
                var btn = Ui.ActionButton(fname + $" ({kb:0} KB)", J.Str(f, "mime", "").StartsWith("image/") ? "\uEB9F" : "\uE8A5");
                // fid and fname are locals inside the loop, so each button's handler opens its own
                // file.
                btn.Click += async (_, _) => await OpenFileAsync(fid, fname);
                filesRow.Children.Add(btn);
            }
            left.Children.Add(Ui.Text("EKLER", 11.5, FontWeights.Bold, "#5A6B7D"));
            // Vertical scrolling is disabled so a long row of attachment buttons scrolls sideways
            // inside the card.
            left.Children.Add(new ScrollViewer { Content = filesRow, HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled });
        }

        var side = new StackPanel { Spacing = 10 };
        side.Children.Add(Ui.SectionTitle("\uE77B", "İletişim"));
        string pref = J.Str(t, "preferredContact");
        // When no preferred-contact option has the stored key, FirstOrDefault returns a tuple with
        // a null label, and the raw key is shown instead.
        var prefLabel = Dict(meta?["preferredContacts"]).FirstOrDefault(x => x.key == pref).label ?? pref;
        // Empty parts of province, district and village are dropped, so only province and village
        // filled gives two names with one " / " between them.
        string loc = string.Join(" / ", new[] { J.Str(t, "contactProvince"), J.Str(t, "contactDistrict"), J.Str(t, "contactVillage") }.Where(x => x != ""));
        side.Children.Add(Forms.Row(3,
            KeyVal("Ad soyad", J.Str(t, "contactName")),
            KeyVal("Telefon", J.Str(t, "contactPhone")),
            KeyVal("E-posta", J.Str(t, "contactEmail")),
            KeyVal("Kullanıcı", J.Str(t, "contactUsername") + " (" + J.Str(t, "contactRole") + ")"),
            KeyVal("Konum", loc),
            KeyVal("Tercih edilen iletişim", prefLabel)));
        var addr = J.Str(t, "contactAddress");
        // The address field is added only when the ticket has a non-empty address.
        if (addr?.Length > 0) side.Children.Add(KeyVal("Adres", addr));

        // Sol sütun + sağ sütun ikili düzen
        var two = new Grid { ColumnSpacing = 14 };
        // The left detail column gets 1.4 star units and the contact column 1, so the detail takes
        // about 58% of the width.
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        two.Children.Add(Ui.Card(left, 20));
        var rightCard = Ui.Card(side, 20); Grid.SetColumn(rightCard, 1);
        two.Children.Add(rightCard);
        DetailHost.Children.Add(two);

        // ---- Yönetici: durum ----
        if (canManage)
        {
            // Shown only when the ticket response grants management; it is the page's only way to
            // change status.
            var st = Forms.SectionCard("\uE9D5", "Durum (yönetici)", "Durum değişikliği talep sahibine görünür.", "Durumu kaydet");
            // Preselects the ticket's current status from the same status map used by the filters.
            var stSel = Forms.Select(Dict(meta?["statuses"]), J.Str(t, "status"), 260);
            var note = Forms.Multi("", 70, "Yönetici notu (isteğe bağlı)");
            st.Body.Children.Add(Forms.Row(2, Forms.Field("Durum", stSel), Forms.Field("Not", note)));
            st.Save.Click += async (_, _) =>
            {
                // Disabled during the post to prevent double submits; after success the whole
                // panel is rebuilt, so only the error path re-enables it.
                st.Save.IsEnabled = false;
                // After the status post the list reloads first, so badges and KPI counts reflect
                // the change, and then the ticket reopens with the confirmation.
                try { await App.Hub.Api.PostAsync(Endpoint, new { action = "status", id, status = Forms.SelValue(stSel), adminNote = note.Text.Trim() }); await LoadListAsync(); await OpenTicketAsync(id, "Durum güncellendi."); }
                catch (Exception ex) { st.Show(InfoBarSeverity.Error, "Güncellenemedi", ex.Message); st.Save.IsEnabled = true; }
            };
            DetailHost.Children.Add(st.Card);
        }

        // ---- Yazışma ----
        var thread = new StackPanel { Spacing = 10 };
        thread.Children.Add(Ui.SectionTitle("\uE8F2", "Yazışma"));
        // Replies are rendered in the order the server returns them.
        var replies = (data["replies"] as JsonArray)?.OfType<JsonNode>().ToList() ?? new();
        if (replies.Count == 0) thread.Children.Add(Ui.Text("Henüz yanıt yok.", 13, null, "#5A6B7D"));
        foreach (var r in replies) thread.Children.Add(Bubble(r));

        // Only the "kapali" status blocks replies; every other status, including a missing one,
        // shows the reply form.
        if (J.Str(t, "status", "") != "kapali")
        {
            var msg = Forms.Multi("", 100, "Yanıtınızı yazın…");
            // Attachments for this reply live only in this closure and are lost when the panel is
            // rebuilt.
            var att = new List<(string name, string mime, byte[] data)>();
            var attText = Ui.Text("", 12, null, "#5A6B7D");
            var pickBtn = Ui.ActionButton("Dosya ekle", "\uE723");
            // Each pick appends to earlier picks; the label lists the names of all files collected
            // so far.
            pickBtn.Click += async (_, _) => { att.AddRange(await PickFilesAsync()); attText.Text = att.Count == 0 ? "" : string.Join(", ", att.Select(a => a.name)); };
            // Starts checked but is visible only to managers; the send handler also requires
            // canManage, so a non-manager never sends a staff reply.
            var asStaff = new CheckBox { Content = "Yetkili yanıtı olarak gönder", IsChecked = true, Visibility = canManage ? Visibility.Visible : Visibility.Collapsed };
            var send = Ui.ActionButton("Yanıt gönder", "\uE724", accent: true);
            var replyStatus = new InfoBar { IsOpen = false, IsClosable = true };
            send.Click += async (_, _) =>
            {
                // Needs at least 2 trimmed characters or an attachment; "ok" passes on its own,
                // while "a" with no file shows the warning.
                if (msg.Text.Trim().Length < 2 && att.Count == 0) { replyStatus.Severity = InfoBarSeverity.Warning; replyStatus.Title = "Boş yanıt"; replyStatus.Message = "Bir mesaj yazın veya dosya ekleyin."; replyStatus.IsOpen = true; return; }
                send.IsEnabled = false;
                try
                {
                    // The trimmed message may be empty when files are attached; images carries
                    // each file as base64 with its name and MIME type.
                    await App.Hub.Api.PostAsync(Endpoint, new { action = "reply", id, message = msg.Text.Trim(), asStaff = canManage && asStaff.IsChecked == true, images = Images(att) });
                    // As with status changes, the list is refreshed before the ticket reopens, so
                    // the list shows the updated ticket.
                    await LoadListAsync(); await OpenTicketAsync(id, "Yanıt gönderildi.");
                }
                catch (Exception ex) { replyStatus.Severity = InfoBarSeverity.Error; replyStatus.Title = "Gönderilemedi"; replyStatus.Message = ex.Message; replyStatus.IsOpen = true; send.IsEnabled = true; }
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            actions.Children.Add(send); actions.Children.Add(pickBtn); actions.Children.Add(asStaff);
            attText.VerticalAlignment = VerticalAlignment.Center;
            actions.Children.Add(attText);
            thread.Children.Add(msg);
            thread.Children.Add(replyStatus);
            thread.Children.Add(actions);
        }
        else thread.Children.Add(Forms.Badge("Talep kapalı — yanıt yazılamaz", "neutral"));
        DetailHost.Children.Add(Ui.Card(thread, 20));
    }

    /// <summary>
    /// Builds an upper-case label over a selectable value, showing a dash when the value is empty.
    /// </summary>
    private static StackPanel KeyVal(string k, string v)
    {
        var sp = new StackPanel { Spacing = 2 };
        sp.Children.Add(Ui.Text(Fmt.Upper(k), 11, FontWeights.Bold, "#5A6B7D"));
        var l = Ui.Text(v == "" ? "—" : v, 14, FontWeights.SemiBold, "#0C1929"); l.TextWrapping = TextWrapping.Wrap; l.IsTextSelectionEnabled = true;
        sp.Children.Add(l);
        return sp;
    }

    /// <summary>
    /// Staff replies get a tinted style and a 60-pixel right margin so they sit to the left, while
    /// user replies are pushed right by a 60-pixel left margin.
    /// </summary>
    private static UIElement Bubble(JsonNode r)
    {
        bool staff = J.Bool(r, "isStaff");
        var sp = new StackPanel { Spacing = 4 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // With no author name, the fallback label follows the isStaff flag.
        head.Children.Add(Ui.Text(J.Str(r, "author", staff ? "Yetkili" : "Kullanıcı"), 13, FontWeights.Bold, "#0C1929"));
        if (staff) head.Children.Add(Forms.Badge("Yetkili", "info"));
        head.Children.Add(Ui.Text(Dt(J.Str(r, "createdAt")), 12, null, "#5A6B7D"));
        sp.Children.Add(head);
        sp.Children.Add(new TextBlock { Text = J.Str(r, "message", ""), FontSize = 14, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, Foreground = Ui.B("#0C1929") });
        return new Border { Child = sp, Padding = new Thickness(14, 10, 14, 12), CornerRadius = new CornerRadius(14),
            Background = Ui.B(staff ? "#ECFEFF" : "#F7F9FB"), BorderBrush = Ui.B(staff ? "#A5F3FC" : "#E6EEF5"), BorderThickness = new Thickness(1),
            Margin = staff ? new Thickness(0, 0, 60, 0) : new Thickness(60, 0, 0, 0) };
    }

    // ---- Dosya yardımcıları --------------------------------------------
    private async Task OpenFileAsync(int fileId, string name)
    {
        // Downloads the attachment, writes it to a temp folder and hands it to the default app;
        // any failure, including a type with no handler, ends up in the flash bar.
        try
        {
            var bytes = await App.Hub.Api.GetBytesAsync(Endpoint + "?action=file&id=" + fileId);
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObdavelScada", "destek");
            System.IO.Directory.CreateDirectory(dir);
            // Each character not allowed in file names is replaced with '_', so a server-supplied
            // name cannot add path segments.
            string safe = string.Concat(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The file id prefix keeps two attachments with the same name from overwriting each
            // other; a repeat open of the same file rewrites it.
            string path = System.IO.Path.Combine(dir, fileId + "_" + safe);
            await System.IO.File.WriteAllBytesAsync(path, bytes);
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            // LaunchFileAsync returns false instead of throwing when no app opens the file, so
            // that case is turned into an exception for the shared error display.
            if (!await Windows.System.Launcher.LaunchFileAsync(file))
                throw new InvalidOperationException("Bu dosya türü açılamıyor.");
        }
        catch (Exception ex)
        {
            flash.Severity = InfoBarSeverity.Error; flash.Title = "Dosya açılamadı"; flash.Message = ex.Message; flash.IsOpen = true;
            // The flash bar may already be in the panel from a success message; inserting it again
            // would give it a second parent, so it is added only when absent.
            if (!DetailHost.Children.Contains(flash)) DetailHost.Children.Insert(0, flash);
        }
    }

    /// <summary>
    /// Returns at most five files from one pick, each at most 8 MB, with a MIME type derived from
    /// the extension; a cancelled pick returns an empty list.
    /// </summary>
    private static async Task<List<(string name, string mime, byte[] data)>> PickFilesAsync()
    {
        var list = new List<(string, string, byte[])>();
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary, ViewMode = PickerViewMode.List };
        foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp", ".pdf" }) picker.FileTypeFilter.Add(ext);
        // The WinUI 3 desktop picker must be tied to a window handle, so with no main window
        // nothing is picked.
        if (App.MainWin is null) return list;
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWin));
        var files = await picker.PickMultipleFilesAsync();
        // Only the first five selected files are read; extra selections are ignored without
        // notice.
        foreach (var f in files.Take(5))
        {
            var bytes = await System.IO.File.ReadAllBytesAsync(f.Path);
            // 8 * 1024 * 1024 = 8,388,608 bytes; larger files are skipped without notice after
            // being read into memory.
            if (bytes.Length > 8 * 1024 * 1024) continue;          // 8 MB sınır
            // Only .png, .webp and .pdf are mapped explicitly; any other extension, which the
            // filter limits to .jpg and .jpeg, becomes image/jpeg.
            string mime = System.IO.Path.GetExtension(f.Path).ToLowerInvariant() switch
            { ".png" => "image/png", ".webp" => "image/webp", ".pdf" => "application/pdf", _ => "image/jpeg" };
            list.Add((f.Name, mime, bytes));
        }
        return list;
    }

    /// <summary>
    /// Shapes attachments as anonymous objects with base64 data, name and MIME type, the "images"
    /// array used by both create and reply posts.
    /// </summary>
    private static object[] Images(List<(string name, string mime, byte[] data)> att) =>
        att.Select(a => (object)new { data = Convert.ToBase64String(a.data), name = a.name, mime = a.mime }).ToArray();

    // ---- Yeni talep formu ----------------------------------------------
    private async void OpenNew()
    {
        openId = null; RenderList();
        DetailHost.Children.Clear();

        // Contact fields are prefilled from meta's defaults; a missing key gives an empty box, and
        // preferred contact falls back to "telefon".
        var defaults = meta?["defaults"];
        var f = Forms.SectionCard("\uE710", "Yeni destek talebi", "Konu en az 5, açıklama en az 20 karakter olmalıdır. Fotoğraf veya PDF ekleyebilirsiniz (en fazla 5 dosya, 8 MB).", "Talebi gönder");
        // The 160-character limit is enforced by the box itself; the 5-character minimum is
        // checked only on save.
        var subject = Forms.Txt("", 600, "Kısa ve açıklayıcı bir konu"); subject.MaxLength = 160;
        var cat = Forms.Select(Dict(meta?["categories"]), "ariza", 300);
        var pri = Forms.Select(Dict(meta?["priorities"]), "normal", 200);
        // Starts with a single empty-valued option, and station entries are appended after the
        // form is on screen.
        var dev = Forms.Select(new[] { ("", "İstasyon seçilmedi") }, "", 360);
        var bodyT = Forms.Multi("", 160, "Sorunu ayrıntılı anlatın: ne zaman başladı, hangi istasyon, ekranda ne görünüyor…");
        f.Body.Children.Add(Forms.Field("Konu", subject));
        f.Body.Children.Add(Forms.Row(3, Forms.Field("Kategori", cat), Forms.Field("Öncelik", pri), Forms.Field("İlgili istasyon", dev)));
        f.Body.Children.Add(Forms.Field("Açıklama", bodyT));
        f.Body.Children.Add(Ui.Text("İletişim bilgileri", 15, FontWeights.Bold, "#0C1929"));
        var cName = Forms.Txt(J.Str(defaults, "contact_name"), 280); var cPhone = Forms.Txt(J.Str(defaults, "contact_phone"), 220, "05xx xxx xx xx");
        var cMail = Forms.Txt(J.Str(defaults, "contact_email"), 280, "ornek@eposta.com");
        var pref = Forms.Select(Dict(meta?["preferredContacts"]), J.Str(defaults, "preferred_contact", "telefon"), 220);
        f.Body.Children.Add(Forms.Row(4, Forms.Field("Ad soyad", cName), Forms.Field("Telefon", cPhone), Forms.Field("E-posta", cMail), Forms.Field("Tercih", pref)));
        var cProv = Forms.Txt(J.Str(defaults, "contact_province"), 200); var cDist = Forms.Txt(J.Str(defaults, "contact_district"), 200); var cVil = Forms.Txt(J.Str(defaults, "contact_village"), 200);
        f.Body.Children.Add(Forms.Row(3, Forms.Field("İl", cProv), Forms.Field("İlçe", cDist), Forms.Field("Köy / mahalle", cVil)));
        var cAddr = Forms.Txt(J.Str(defaults, "contact_address"), 600, "Açık adres (isteğe bağlı)");
        f.Body.Children.Add(Forms.Field("Adres", cAddr));

        // Ek / fotoğraf
        var att = new List<(string name, string mime, byte[] data)>();
        var attText = Ui.Text("Dosya eklenmedi.", 12.5, null, "#5A6B7D");
        var pickBtn = Ui.ActionButton("Fotoğraf / PDF ekle", "\uE723");
        // Picks accumulate across clicks and the list is cut back to its first five entries,
        // matching the limit stated in the form text.
        pickBtn.Click += async (_, _) => { att.AddRange(await PickFilesAsync()); if (att.Count > 5) att.RemoveRange(5, att.Count - 5); attText.Text = att.Count == 0 ? "Dosya eklenmedi." : string.Join(", ", att.Select(a => a.name)); };
        var fileRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        fileRow.Children.Add(pickBtn);
        attText.VerticalAlignment = VerticalAlignment.Center;
        fileRow.Children.Add(attText);
        f.Body.Children.Add(fileRow);

        var back = Ui.ActionButton("Vazgeç", "\uE711");
        // Cancelling opens the first ticket of the current list, or leaves the panel empty when
        // the filter shows no tickets.
        back.Click += (_, _) => { DetailHost.Children.Clear(); var first = Tickets.FirstOrDefault(); if (first != null) _ = OpenTicketAsync(J.Int(first, "id") ?? 0); };
        f.Actions.Children.Add(back);

        f.Save.Click += async (_, _) =>
        {
            // Checks run in order: subject of at least 5 trimmed characters, description of at
            // least 20, then non-empty name and phone; only the first failure is shown.
            if (subject.Text.Trim().Length < 5) { f.Show(InfoBarSeverity.Warning, "Konu kısa", "Konu en az 5 karakter olmalıdır."); return; }
            if (bodyT.Text.Trim().Length < 20) { f.Show(InfoBarSeverity.Warning, "Açıklama kısa", "Açıklama en az 20 karakter olmalıdır."); return; }
            if (cName.Text.Trim() == "" || cPhone.Text.Trim() == "") { f.Show(InfoBarSeverity.Warning, "İletişim eksik", "Ad soyad ve telefon zorunludur."); return; }
            f.Save.IsEnabled = false;
            try
            {
                // The empty option and any unparseable tag give a null deviceId, so the ticket is
                // sent with no station.
                int? deviceId = int.TryParse(Forms.SelValue(dev), out var did) ? did : null;
                var res = await App.Hub.Api.PostAsync(Endpoint, new
                {
                    action = "create", subject = subject.Text.Trim(), body = bodyT.Text.Trim(), category = Forms.SelValue(cat), priority = Forms.SelValue(pri),
                    deviceId, contactName = cName.Text.Trim(), contactPhone = cPhone.Text.Trim(), contactEmail = cMail.Text.Trim(),
                    contactProvince = cProv.Text.Trim(), contactDistrict = cDist.Text.Trim(), contactVillage = cVil.Text.Trim(), contactAddress = cAddr.Text.Trim(),
                    preferredContact = Forms.SelValue(pref), images = Images(att)
                });
                // The filter is reset to "all" and the buttons rebuilt so the new ticket is sure
                // to appear in the reloaded list.
                status = "all"; BuildFilters();
                await LoadListAsync();
                // Opens the ticket by the id returned from the create post and puts the returned
                // ticket number in the confirmation; a missing id opens ticket 0.
                await OpenTicketAsync(J.Int(res, "id") ?? 0, "Talebiniz alındı (" + J.Str(res, "ticketNo", "") + ").");
            }
            catch (Exception ex) { f.Show(InfoBarSeverity.Error, "Gönderilemedi", ex.Message); f.Save.IsEnabled = true; }
        };
        // The form is shown before the station list loads, so the user can start typing while the
        // devices request runs.
        DetailHost.Children.Add(f.Card);

        // Cihaz seçeneklerini doldur
        try
        {
            // A failure here is swallowed, leaving only the "no station" option, and a missing
            // "devices" array adds nothing.
            var devs = (await App.Hub.Api.GetAsync("api/mobile/devices.php"))["devices"] as JsonArray;
            foreach (var d in devs?.OfType<JsonNode>() ?? Enumerable.Empty<JsonNode>())
                dev.Items.Add(new ComboBoxItem { Content = J.Str(d, "name", "") + "  ·  " + J.Str(d, "code", ""), Tag = (J.Int(d, "id") ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }
        catch { }
    }
}
