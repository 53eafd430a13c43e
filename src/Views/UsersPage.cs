/*
 * Runs the user administration screen. One GET to the endpoint fills the data field with users,
 * devices, roles, a location tree and the minimum password length, and every view is drawn from
 * that snapshot. LoadAsync is the single refresh point: it redraws the counters and the filtered
 * list, then fills the right-hand panel with the selected user's detail card, an empty-state card,
 * or the create/edit form. Every write (create, update, activate, deactivate, photo upload or
 * removal) ends by calling LoadAsync again, so the snapshot and all views match the server; the
 * password reset is the one exception and does not reload. selectedId is shared state that
 * survives reloads and decides which row is highlighted and whose detail is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Obdavel.Scada.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;

namespace Obdavel.Scada.Views;

public sealed partial class UsersPage : Page
{
    // =========================================================
    // Kullanıcılar — il/ilçe yöneticileri ve muhtarlar: hesap,
    // rol, yetki alanı ve istasyon ataması. api/mobile/kullanicilar.php
    // =========================================================

    private const string Endpoint = "api/mobile/kullanicilar.php";

    /// <summary>
    /// Last successful response from the endpoint; null until the first load. Users, Devices,
    /// PasswordMin, DefaultProvince, the form's role cards and the location tree all read from it,
    /// so only LoadAsync replaces it, and always as a whole. A failed load leaves the previous
    /// snapshot in place.
    /// </summary>
    private JsonNode? data;
    /// <summary>
    /// Id of the user whose row is highlighted and whose detail is shown; 0 means none. Row taps
    /// set it directly, and LoadAsync resets it whenever the id is no longer in Users.
    /// </summary>
    private int selectedId;

    /// <summary>
    /// The filter controls and the list container are created once in the constructor and kept for
    /// the page's life. RenderList can therefore read their current values and refill the same
    /// panel on every change.
    /// </summary>
    private readonly TextBox search;
    private readonly ComboBox roleFilter;
    private readonly ComboBox statusFilter;
    private readonly StackPanel list;
    private readonly TextBlock listCount;

    /// <summary>
    /// The controls are built before InitializeComponent and their handlers are wired after it.
    /// Each filter change only re-runs RenderList over the cached snapshot; no new request is made.
    /// </summary>
    public UsersPage()
    {
        search = new TextBox { PlaceholderText = "Ad, kullanıcı adı, telefon veya yer ara…", CornerRadius = new CornerRadius(11), Height = 40 };
        // Filter keys are compared directly with the role string of each user record; "all" turns
        // the role test off.
        roleFilter = Forms.Select([("all", "Tüm roller"), ("il", "İl yöneticisi"), ("ilce", "İlçe yöneticisi"), ("muhtar", "Muhtar"), ("admin", "Admin")], "all", 180);
        statusFilter = Forms.Select([("all", "Tüm durumlar"), ("aktif", "Aktif"), ("pasif", "Pasif")], "all", 160);
        list = new StackPanel { Spacing = 6 };
        listCount = Ui.Text("", 12.5, FontWeights.SemiBold, "#5A6B7D");
        InitializeComponent();
        search.TextChanged += (_, _) => RenderList();
        roleFilter.SelectionChanged += (_, _) => RenderList();
        statusFilter.SelectionChanged += (_, _) => RenderList();
        // Narrows the side panel when the page is under 1250 wide. For example, a 1200-wide page
        // gives 460 and a 1300-wide page gives 540. A column collapsed to zero for the notice
        // stays collapsed.
        SizeChanged += (_, e) => { if (PanelCol.Width.Value > 0) PanelCol.Width = new GridLength(e.NewSize.Width < 1250 ? 460 : 540); };
    }

    /// <summary>
    /// Builds the header once per navigation, then either shows a notice and stops, or builds the
    /// list card and loads. This is async void because it is a framework override; LoadAsync
    /// catches its own request failures.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var add = Ui.ActionButton("Yeni kullanıcı", "\uE8FA", true);
        add.Click += (_, _) => ShowForm(null);
        Head.Children.Add(Ui.Hero("\uE716", "Kullanıcılar", "İl / ilçe yöneticileri ve muhtarlar: hesap, rol, yetki alanı, istasyon ataması ve profil fotoğrafı.", add));

        // In demo mode or when logged out no request is made. The add button is hidden, the side
        // column is collapsed to zero width, and only the notice is shown.
        if (App.Hub.IsDemoMode || App.Hub.State == HubState.LoggedOut)
        {
            add.Visibility = Visibility.Collapsed;
            PanelCol.Width = new GridLength(0);
            ListHost.Children.Add(Forms.LiveRequired("Kullanıcı yönetimi"));
            return;
        }
        // The list card must exist before LoadAsync, because LoadAsync calls RenderList, which
        // fills the list panel placed inside that card.
        BuildListCard();
        await LoadAsync();
    }

    // --- veri -------------------------------------------------

    private IEnumerable<JsonNode> Users => (data?["users"] as JsonArray)?.OfType<JsonNode>() ?? [];

    /// <summary>
    /// Linear search of the snapshot by id; returns null when nothing matches, which callers use to
    /// detect a stale selection. When J.Int yields no id the entry compares as 0.
    /// </summary>
    private JsonNode? Find(int id) => Users.FirstOrDefault(u => (J.Int(u, "id") ?? 0) == id);

    /// <summary>
    /// Minimum password length from the response, or 4 when the snapshot gives none. It is used
    /// both for placeholder text and for the client-side length checks in the reset dialog and the
    /// create form.
    /// </summary>
    private int PasswordMin => J.Int(data, "passwordMin") ?? 4;

    /// <summary>
    /// Label for a user: the display name when it is non-empty, otherwise the username. Used by
    /// rows, the detail card, dialogs and the form title.
    /// </summary>
    private static string NameOf(JsonNode u) => J.Str(u, "display", "") is { Length: > 0 } d ? d : J.Str(u, "username", "");

    /// <summary>
    /// Single refresh point. select, when given, becomes the new selection, and message, when
    /// given, appears as a success notice in the detail card. The order matters: data is replaced
    /// first, then the selection is checked against the new users, then stats, list and panel are
    /// redrawn from the same snapshot.
    /// </summary>
    private async Task LoadAsync(int? select = null, string? message = null)
    {
        try { data = await App.Hub.Api.GetAsync(Endpoint); }
        catch (Exception ex)
        {
            // On a failed request only the side panel is replaced with an error card. data,
            // selectedId and the list keep their previous state, and the exception does not reach
            // callers.
            PanelHost.Children.Clear();
            PanelHost.Children.Add(Forms.SectionCard("\uE7BA", "Kullanıcılar alınamadı", ex.Message, "Kaydet", false).Card);
            return;
        }
        // select is applied before the check below, so an id returned by a create call stays
        // selected as long as the new snapshot contains it.
        if (select is { } sel) selectedId = sel;
        // If the selection is gone (a removed user, or 0 on first load), fall back to the first
        // non-admin user, then to the first user of any role, then to 0. Example: users [admin id
        // 1, muhtar id 5] with selectedId 0 select 5.
        if (Find(selectedId) is null)
            selectedId = J.Int(Users.FirstOrDefault(u => J.Str(u, "role", "") != "admin") ?? Users.FirstOrDefault(), "id") ?? 0;

        RenderStats();
        RenderList();
        // A valid selection shows its detail with the optional message. An empty user list ends
        // here with selectedId 0 and the empty-state card.
        if (Find(selectedId) is { } detail) ShowDetail(detail, message); else ShowEmpty();
    }

    /// <summary>
    /// Sends a write and refreshes. On success it reloads, selecting the response id when it is
    /// above 0 and otherwise keeping the current selection, shows the response message or
    /// "Kaydedildi.", and returns true. On any exception the message goes to the given InfoBar,
    /// nothing reloads, and it returns false.
    /// </summary>
    private async Task<bool> Post(object body, InfoBar status, string failTitle)
    {
        try
        {
            var res = await App.Hub.Api.PostAsync(Endpoint, body);
            await LoadAsync(J.Int(res, "id") is > 0 and var id ? id : selectedId, J.Str(res, "message", "Kaydedildi."));
            return true;
        }
        catch (Exception ex) { Fail(status, failTitle, ex.Message); return false; }
    }

    // --- istatistikler ----------------------------------------

    private void RenderStats()
    {
        // Counts come from the full user list, not the filtered one. Active and passive test the
        // same flag with opposite results, so they always add up to the total. Admins, and any
        // role other than il, ilce or muhtar, count only in the total.
        StatsHost.Children.Clear();
        var users = Users.ToList();
        var cards = new List<UIElement>();
        (string Label, int Value, string Glyph, string Color)[] stats =
        [
            ("Toplam kullanıcı", users.Count, "\uE716", "#0891B2"),
            ("Aktif", users.Count(u => J.Bool(u, "active", false)), "\uE73E", "#059669"),
            ("Pasif", users.Count(u => !J.Bool(u, "active", false)), "\uE711", "#475569"),
            ("İl / ilçe yöneticisi", users.Count(u => J.Str(u, "role", "") is "il" or "ilce"), "\uE7EF", "#2563EB"),
            ("Muhtar", users.Count(u => J.Str(u, "role", "") == "muhtar"), "\uE80F", "#7C3AED"),
        ];
        foreach (var (label, value, glyph, color) in stats)
        {
            // Ui.Kpi returns the card along with its parts; only the number block is filled here,
            // formatted with Fmt.TR.
            var (card, number, _, _) = Ui.Kpi(label, glyph, color);
            number.Text = value.ToString(Fmt.TR);
            cards.Add(card);
        }
        // All five cards go into a single row of five columns.
        StatsHost.Children.Add(Forms.Row(5, [.. cards]));
    }

    // --- liste ------------------------------------------------

    private void BuildListCard()
    {
        // The search box takes the remaining width, and the two filter boxes size to their content
        // in columns 1 and 2.
        var filters = new Grid { ColumnSpacing = 10 };
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filters.Children.Add(search);
        Grid.SetColumn(roleFilter, 1);
        filters.Children.Add(roleFilter);
        Grid.SetColumn(statusFilter, 2);
        filters.Children.Add(statusFilter);

        var head = new Grid();
        head.Children.Add(Ui.SectionTitle("\uE8FD", "Kullanıcı listesi"));
        // The count and the section title share one grid cell; the alignment places the count on
        // the right edge of the title row.
        listCount.HorizontalAlignment = HorizontalAlignment.Right;
        listCount.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(listCount);

        var inner = new StackPanel { Spacing = 12 };
        inner.Children.Add(head);
        inner.Children.Add(filters);
        // this.list is the panel that RenderList refills; the card around it is built only once.
        inner.Children.Add(this.list);
        ListHost.Children.Add(Ui.Card(inner, 18));
    }

    /// <summary>
    /// Rebuilds the visible rows from the cached snapshot. A user is shown only if it passes all
    /// three tests: its role equals the chosen key unless "all" is chosen; its active flag fits
    /// "aktif" or "pasif" unless "all" is chosen; and a non-empty query appears as a substring of
    /// its combined text.
    /// </summary>
    private void RenderList()
    {
        list.Children.Clear();
        // The query is trimmed, and both the query and the searched text are lowercased with
        // Fmt.TR, so matching ignores case. Example: typing "  Köy " becomes "köy" and matches a
        // scope line containing "Köyü".
        var q = (search.Text ?? "").Trim().ToLower(Fmt.TR);
        var role = Forms.SelValue(roleFilter);
        var status = Forms.SelValue(statusFilter);
        var count = 0;
        foreach (var u in Users)
        {
            var active = J.Bool(u, "active", false);
            if (role != "all" && J.Str(u, "role", "") != role) continue;
            if (status == "aktif" && !active) continue;
            if (status == "pasif" && active) continue;
            // The display name, username, phone, scope line and role label are joined with single
            // spaces. A query that contains a space can therefore match across the end of one
            // field and the start of the next.
            var hay = string.Join(" ", J.Str(u, "display", ""), J.Str(u, "username", ""), J.Str(u, "phone", ""), J.Str(u, "scopeLine", ""), J.Str(u, "roleLabel", "")).ToLower(Fmt.TR);
            if (q != "" && !hay.Contains(q)) continue;
            list.Children.Add(Row(u));
            count++;
        }
        // The label counts only the rows that passed the filters. A count of zero also adds the
        // "no match" text to the list.
        listCount.Text = count + " kişi";
        if (count == 0)
        {
            var none = Ui.Text("Aramaya uygun kullanıcı yok.", 13.5, FontWeights.Normal, "#5A6B7D");
            none.Margin = new Thickness(6, 14, 6, 14);
            list.Children.Add(none);
        }
    }

    /// <summary>
    /// Maps a role to a badge style key: admin gets dark, muhtar gets accent, and every other role
    /// gets info. The one long muhtar label checked here is shortened to "Muhtar"; all other labels
    /// pass through unchanged.
    /// </summary>
    private static Border RoleBadge(string role, string label) => Forms.Badge(
        label == "Muhtar (izleme + pompa)" ? "Muhtar" : label,
        role switch { "admin" => "dark", "muhtar" => "accent", _ => "info" });

    /// <summary>
    /// Builds one five-column row: avatar, name with username and phone, role badge at a fixed 130,
    /// scope line, and status at a fixed 70. Inactive users get a grey name and a 0.6-opacity
    /// avatar. The row matching selectedId gets the highlight background and a 1.5 border.
    /// </summary>
    private UIElement Row(JsonNode u)
    {
        var id = J.Int(u, "id") ?? 0;
        var active = J.Bool(u, "active", false);
        var selected = id == selectedId;
        var name = NameOf(u);

        var nameBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        var nm = Ui.Text(name, 15, FontWeights.Bold, active ? "#0C1929" : "#5A6B7D"); nm.TextTrimming = TextTrimming.CharacterEllipsis;
        nameBlock.Children.Add(nm);
        // The phone and its separator are appended only when the phone is non-empty.
        var sub = Ui.Text("@" + J.Str(u, "username", "") + (J.Str(u, "phone", "") is { Length: > 0 } ph ? "  ·  " + ph : ""),
            12.5, FontWeights.Normal, "#5A6B7D");
        sub.TextTrimming = TextTrimming.CharacterEllipsis;
        nameBlock.Children.Add(sub);

        var scope = Ui.Text(J.Str(u, "scopeLine", "—"), 12.5, FontWeights.Normal, "#5A6B7D");
        scope.TextTrimming = TextTrimming.CharacterEllipsis;
        scope.VerticalAlignment = VerticalAlignment.Center;

        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        status.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Ui.B(active ? "#059669" : "#94A3B8"),
            VerticalAlignment = VerticalAlignment.Center });
        status.Children.Add(Ui.Text(active ? "Aktif" : "Pasif", 12.5, FontWeights.SemiBold, active ? "#047857" : "#5A6B7D"));

        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        // The avatar version falls back to 0 when J.Int yields none.
        var avatar = Avatars.View(id, J.Int(u, "avatar") ?? 0, name, 44);
        avatar.Opacity = active ? 1 : 0.6;
        grid.Children.Add(avatar);
        Grid.SetColumn(nameBlock, 1);
        grid.Children.Add(nameBlock);
        var badge = RoleBadge(J.Str(u, "role", ""), J.Str(u, "roleLabel", ""));
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);
        Grid.SetColumn(scope, 3);
        grid.Children.Add(scope);
        Grid.SetColumn(status, 4);
        grid.Children.Add(status);

        var row = Ui.Clickable(new Border
        {
            Child = grid, Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(14),
            Background = Ui.B(selected ? "#ECFEFF" : "#FFFFFF"),
            BorderBrush = Ui.B(selected ? "#7DD3FC" : "#E6EEF5"), BorderThickness = new Thickness(selected ? 1.5 : 1)
        });
        // Tapping re-renders the whole list so the highlight moves, then shows the detail from the
        // node already in the snapshot, without a new request.
        row.Tapped += (_, _) => { selectedId = id; RenderList(); ShowDetail(u); };
        return row;
    }

    // --- detay ------------------------------------------------

    private void ShowEmpty()
    {
        // Empty-state card. LoadAsync shows it when no user can be selected, and BackToDetail
        // shows it when the form closes with nothing selected. Its button opens the create form
        // exactly like the header button.
        PanelHost.Children.Clear();
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 30) };
        stack.Children.Add(new Border
        {
            Width = 72, Height = 72, CornerRadius = new CornerRadius(36), Background = Ui.B("#ECFEFF"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Ui.Icon("\uE716", 28, "#0891B2")
        });
        var ttl = Ui.Text("Henüz kullanıcı yok", 18, FontWeights.Bold, "#0C1929");
        ttl.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(ttl);
        var add = Ui.ActionButton("İlk kullanıcıyı ekle", "\uE8FA", true);
        add.HorizontalAlignment = HorizontalAlignment.Center;
        add.Click += (_, _) => ShowForm(null);
        stack.Children.Add(add);
        PanelHost.Children.Add(Ui.Card(stack, 20));
    }

    /// <summary>
    /// Rebuilds the whole side panel for one user from the snapshot. The InfoBar created here is
    /// passed to every action, so errors from photo, reset and toggle actions appear at the top of
    /// this card. A later LoadAsync replaces the card and its InfoBar.
    /// </summary>
    private void ShowDetail(JsonNode u, string? message = null)
    {
        PanelHost.Children.Clear();
        var id = J.Int(u, "id") ?? 0;
        var role = J.Str(u, "role", "");
        var isAdmin = role == "admin";
        // The comparison is false when no user is signed in, because the right-hand side is then
        // null.
        var isSelf = id == App.Hub.User?.Id;
        var active = J.Bool(u, "active", false);
        var name = NameOf(u);

        // The notice starts open only when a message was passed; this is how LoadAsync shows the
        // result of the last write.
        var status = new InfoBar { IsOpen = message != null, IsClosable = true, Severity = InfoBarSeverity.Success,
            Title = "Tamam", Message = message ?? "" };
        PanelHost.Children.Add(status);

        var banner = new Border
        {
            Height = 92, CornerRadius = new CornerRadius(20, 20, 0, 0),
            Background = Ui.Gradient(0, 0, 1, 1, (0, "#0B2D5C"), (1, "#0891B2"))
        };
        // The negative top margin pulls the avatar 58 up over the 92-high banner. The 112 white
        // ellipse behind the 102 photo leaves a 5-wide ring: (112 − 102) / 2.
        var avatarBox = new Grid { Width = 112, Height = 112, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -58, 0, 0) };
        avatarBox.Children.Add(new Ellipse { Width = 112, Height = 112, Fill = Ui.B("#FFFFFF") });
        var photo = Avatars.View(id, J.Int(u, "avatar") ?? 0, name, 102);
        photo.HorizontalAlignment = HorizontalAlignment.Center;
        photo.VerticalAlignment = VerticalAlignment.Center;
        avatarBox.Children.Add(photo);
        // The camera button appears on every non-admin card, and on an admin card only when it is
        // the signed-in admin's own.
        if (!isAdmin || isSelf)
        {
            var cam = new Button
            {
                Width = 36, Height = 36, Padding = new Thickness(0), CornerRadius = new CornerRadius(18),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Content = Ui.Icon("\uE722", 14, "#FFFFFF"), BorderThickness = new Thickness(2)
            };
            Ui.Paint(cam, "#0891B2", "#FFFFFF", "#FFFFFF", "#0E7490", "#FFFFFF");
            ToolTipService.SetToolTip(cam, "Profil fotoğrafı");
            cam.Click += (_, _) => PhotoMenu(u, cam, status);
            avatarBox.Children.Add(cam);
        }

        var bannerInner = new StackPanel { Spacing = 6, Padding = new Thickness(20, 8, 20, 20) };
        bannerInner.Children.Add(avatarBox);
        var nameText = Ui.Text(name, 22, FontWeights.Bold, "#0C1929");
        nameText.HorizontalAlignment = HorizontalAlignment.Center;
        bannerInner.Children.Add(nameText);
        var userText = Ui.Text("@" + J.Str(u, "username", ""), 13.5, FontWeights.SemiBold, "#5A6B7D");
        userText.FontFamily = Ui.Mono;
        userText.HorizontalAlignment = HorizontalAlignment.Center;
        bannerInner.Children.Add(userText);
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        badges.Children.Add(RoleBadge(role, J.Str(u, "roleLabel", "")));
        badges.Children.Add(Forms.Badge(active ? "Aktif" : "Pasif — giriş yapamaz", active ? "ok" : "neutral"));
        bannerInner.Children.Add(badges);

        var hero = new StackPanel();
        hero.Children.Add(banner);
        hero.Children.Add(bannerInner);
        PanelHost.Children.Add(new Border
        {
            Child = hero, CornerRadius = new CornerRadius(20), Background = Ui.B("#FFFFFF"),
            BorderBrush = Ui.B("#E2EAF2"), BorderThickness = new Thickness(1)
        });

        // Eylemler (admin hesabı kendi yönetiminden değiştirilir).
        if (!isAdmin)
        {
            // Non-admin users get four tiles in a two-column grid. The toggle tile's text, colour
            // and glyph follow the current active flag, and ToggleActive reads the same flag to
            // decide which action to send.
            var tiles = new List<Ui.HandGrid>();
            var edit = ActionTile("\uE70F", "Bilgileri düzenle", "Ad, telefon, rol ve yetki alanı", "#0891B2");
            edit.Tapped += (_, _) => ShowForm(u);
            tiles.Add(edit);
            var reset = ActionTile("\uE8D7", "Şifre sıfırla", "Yeni şifre belirleyin", "#2563EB");
            reset.Tapped += async (_, _) => await ResetPassword(u, status);
            tiles.Add(reset);
            // The subtitle depends on whether the avatar version is above 0, the same test
            // PhotoMenu uses to offer removal.
            var photoTile = ActionTile("\uE722", "Profil fotoğrafı", J.Int(u, "avatar") is > 0 ? "Değiştir veya kaldır" : "Fotoğraf ekleyin", "#7C3AED");
            photoTile.Tapped += (_, _) => PhotoMenu(u, photoTile, status);
            tiles.Add(photoTile);
            var toggle = active
                ? ActionTile("\uE711", "Pasifleştir", "Giriş yapması engellenir", "#DC2626")
                : ActionTile("\uE73E", "Aktifleştir", "Tekrar giriş yapabilir", "#059669");
            toggle.Tapped += async (_, _) => await ToggleActive(u, status);
            tiles.Add(toggle);
            PanelHost.Children.Add(Forms.Row(2, [.. tiles]));
        }
        else
        {
            var note = new StackPanel { Spacing = 10 };
            var txt = Ui.Text("Admin hesabının adı, şifresi ve fotoğrafı Hesabım sayfasından değiştirilir.", 13, FontWeights.Normal, "#5A6B7D");
            txt.TextWrapping = TextWrapping.Wrap;
            txt.TextTrimming = TextTrimming.None;
            note.Children.Add(txt);
            // Only the signed-in admin gets the shortcut to the account page; other admin cards
            // show the note alone.
            if (isSelf)
            {
                var mine = Ui.ActionButton("Hesabım", "\uE77B", true);
                mine.Click += (_, _) => App.MainWin?.Go("hesap");
                note.Children.Add(mine);
            }
            PanelHost.Children.Add(Ui.Card(note, 16));
        }

        // Bilgiler.
        var infoCard = new StackPanel { Spacing = 0 };
        infoCard.Children.Add(Ui.SectionTitle("\uE946", "Bilgiler"));
        infoCard.Children.Add(InfoRow("\uE77B", "Görünen ad", name, last: false));
        infoCard.Children.Add(InfoRow("\uE8EC", "Kullanıcı adı", J.Str(u, "username", ""), mono: true));
        infoCard.Children.Add(InfoRow("\uE717", "Telefon", J.Str(u, "phone", "") is { Length: > 0 } pn ? pn : "—"));
        infoCard.Children.Add(InfoRow("\uE7EF", "Rol", RoleText(u)));
        infoCard.Children.Add(InfoRow("\uE707", "Yetki alanı", J.Str(u, "scopeLine", "—")));
        // The relative text is appended only when non-empty. This row is the last one, and so has
        // no separator, for every role except muhtar, because muhtar cards add the station section
        // below it.
        infoCard.Children.Add(InfoRow("\uE787", "Kayıt tarihi", DateText(J.Str(u, "createdAt", "")) + (J.Str(u, "createdRel", "") is { Length: > 0 } rel ? "  ·  " + rel : ""), last: role != "muhtar"));

        // Muhtar ise atanan istasyonlar özeti.
        if (role == "muhtar")
        {
            // Chips show the devices in the snapshot whose id is in the user's deviceIds. Ids with
            // no matching device are skipped, so "İstasyon atanmamış." also appears when none of
            // the assigned ids is known.
            var mine = DeviceIds(u);
            var devices = Devices().Where(d => mine.Contains(J.Int(d, "id") ?? 0)).ToList();
            var assign = new StackPanel { Spacing = 6, Margin = new Thickness(0, 10, 0, 0) };
            assign.Children.Add(Ui.Text("ATANAN İSTASYONLAR", 11, FontWeights.Bold, "#5A6B7D", characterSpacing: 60));
            if (devices.Count == 0) assign.Children.Add(Ui.Text("İstasyon atanmamış.", 13, FontWeights.Normal, "#5A6B7D"));
            foreach (var d in devices)
            {
                var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                chip.Children.Add(new Image { Source = Ui.Img("pompa.png"), Width = 22, Height = 22 });
                chip.Children.Add(Ui.Text(J.Str(d, "name", "") + "  ·  " + J.Str(d, "code", ""), 13.5, FontWeights.SemiBold, "#0C1929"));
                assign.Children.Add(new Border
                {
                    Child = chip, Padding = new Thickness(10, 6, 12, 6), CornerRadius = new CornerRadius(10),
                    Background = Ui.B("#F6F9FC"), BorderBrush = Ui.B("#E6EEF5"), BorderThickness = new Thickness(1)
                });
            }
            infoCard.Children.Add(assign);
        }
        PanelHost.Children.Add(Ui.Card(infoCard, 18));
    }

    /// <summary>
    /// Returns the role label, followed by " — " and the description only when the description is
    /// non-empty.
    /// </summary>
    private static string RoleText(JsonNode u)
    {
        var desc = J.Str(u, "roleDescription", "");
        return J.Str(u, "roleLabel", "") + (desc != "" ? " — " + desc : "");
    }

    /// <summary>
    /// Parses with the invariant culture and prints day, full month name and year using Fmt.TR.
    /// Unparseable input is shown unchanged, except that an empty string becomes "—".
    /// </summary>
    private static string DateText(string s)
    {
        if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return s == "" ? "—" : s;
        return d.ToString("dd MMMM yyyy", Fmt.TR);
    }

    /// <summary>
    /// One labelled value row; the value wraps and is selectable so it can be copied. Unless last
    /// is set, a one-pixel line spans both columns; its −9 bottom margin offsets the grid's bottom
    /// padding of 9, so the line sits at the row's outer edge.
    /// </summary>
    private static Grid InfoRow(string glyph, string label, string value, bool mono = false, bool last = false)
    {
        var icon = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(9), Background = Ui.B("#ECFEFF"),
            VerticalAlignment = VerticalAlignment.Top, Child = Ui.Icon(glyph, 13, "#0E7490")
        };
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Ui.Text(Fmt.Upper(label), 10.5, FontWeights.Bold, "#5A6B7D", characterSpacing: 50));
        var val = Ui.Text(value, 14, FontWeights.SemiBold, "#0C1929");
        val.TextWrapping = TextWrapping.Wrap;
        val.TextTrimming = TextTrimming.None;
        val.IsTextSelectionEnabled = true;
        if (mono) val.FontFamily = Ui.Mono;
        body.Children.Add(val);

        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 9, 0, 9) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(icon);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        if (!last)
        {
            var sep = new Rectangle
            {
                Height = 1, Fill = Ui.B("#EEF3F7"), VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, -9)
            };
            Grid.SetColumnSpan(sep, 2);
            grid.Children.Add(sep);
        }
        return grid;
    }

    /// <summary>
    /// Clickable tile with an icon built from the given colour, a bold title and a subtitle trimmed
    /// to one line. Callers attach their own Tapped handler to the returned element.
    /// </summary>
    private static Ui.HandGrid ActionTile(string glyph, string title, string sub, string color)
    {
        var icon = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(12), Background = Ui.B(color, 0.12),
            Child = Ui.Icon(glyph, 16, color)
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(title, 14.5, FontWeights.Bold, "#0C1929"));
        var subText = Ui.Text(sub, 12, FontWeights.Normal, "#5A6B7D");
        subText.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(subText);
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return Ui.Clickable(new Border
        {
            Child = grid, Padding = new Thickness(12, 11, 12, 11), CornerRadius = new CornerRadius(14),
            Background = Ui.B("#FFFFFF"), BorderBrush = Ui.B("#E2EAF2"), BorderThickness = new Thickness(1)
        });
    }

    /// <summary>
    /// Builds a flyout that always offers picking a photo, and offers removal only when the user
    /// has an avatar version above 0. Both paths end in LoadAsync with this user's id, which
    /// rebuilds the detail card with a success message; failures stay in the given InfoBar.
    /// </summary>
    private void PhotoMenu(JsonNode u, FrameworkElement anchor, InfoBar status)
    {
        var id = J.Int(u, "id") ?? 0;
        var avatarVersion = J.Int(u, "avatar") ?? 0;
        var flyout = new MenuFlyout();
        var pick = new MenuFlyoutItem { Text = avatarVersion > 0 ? "Yeni fotoğraf seç" : "Fotoğraf seç", Icon = new FontIcon { Glyph = "\uE722" } };
        pick.Click += async (_, _) =>
        {
            try
            {
                var data64 = await Avatars.PickAsBase64();
                // A null result means the picker was cancelled; nothing is uploaded or reloaded.
                if (data64 == null) return;
                var ver = await Avatars.UploadAsync(id, data64);
                // For the signed-in user's own photo, the main window also gets the new version,
                // so its own avatar updates as well.
                if (id == App.Hub.User?.Id) App.MainWin?.SetOwnAvatar(ver);
                await LoadAsync(id, "Profil fotoğrafı kaydedildi.");
            }
            catch (Exception ex) { Fail(status, "Fotoğraf yüklenemedi", ex.Message); }
        };
        flyout.Items.Add(pick);
        if (avatarVersion > 0)
        {
            var remove = new MenuFlyoutItem { Text = "Fotoğrafı kaldır", Icon = new FontIcon { Glyph = "\uE74D" } };
            remove.Click += async (_, _) =>
            {
                try
                {
                    await Avatars.DeleteAsync(id);
                    // Same for removal: the main window's own avatar gets version 0.
                    if (id == App.Hub.User?.Id) App.MainWin?.SetOwnAvatar(0);
                    await LoadAsync(id, "Profil fotoğrafı kaldırıldı.");
                }
                catch (Exception ex) { Fail(status, "Fotoğraf kaldırılamadı", ex.Message); }
            };
            flyout.Items.Add(remove);
        }
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Switches the InfoBar to an error notice and opens it. Any later success notice on the same
    /// bar has to set Severity back itself, as ResetPassword does.
    /// </summary>
    private static void Fail(InfoBar status, string title, string msg)
    {
        status.Severity = InfoBarSeverity.Error;
        status.Title = title;
        status.Message = msg;
        status.IsOpen = true;
    }

    /// <summary>
    /// Builds ten characters with RandomNumberGenerator.GetInt32 from a 54-character set that
    /// leaves out 0, 1, i, l, o, I, L and O. Both the reset dialog and the create form call it,
    /// then switch their box to Peek so the value can be seen.
    /// </summary>
    private static string GeneratePassword()
    {
        const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder();
        for (var i = 0; i < 10; i++) sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
        return sb.ToString();
    }

    /// <summary>
    /// Two-dialog flow. The first dialog collects the new password and posts it; the second shows
    /// it for copying. The snapshot is not reloaded; at the end only the detail card's InfoBar is
    /// set to success.
    /// </summary>
    private async Task ResetPassword(JsonNode u, InfoBar status)
    {
        var name = NameOf(u);
        var pw = new PasswordBox
        {
            PlaceholderText = $"En az {PasswordMin} karakter", CornerRadius = new CornerRadius(10),
            PasswordRevealMode = PasswordRevealMode.Hidden, Width = 260
        };
        var gen = Ui.ActionButton("Şifre üret", "\uE8D7", false);
        gen.Click += (_, _) => { pw.Password = GeneratePassword(); pw.PasswordRevealMode = PasswordRevealMode.Peek; };
        var err = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false };

        var body = new StackPanel { Spacing = 12, MinWidth = 420 };
        var note = Ui.Text(name + " için yeni şifre belirleyin. Kullanıcı bir sonraki girişinde bu şifreyi kullanır.", 13.5, FontWeights.Normal, "#5A6B7D");
        note.TextWrapping = TextWrapping.Wrap;
        note.TextTrimming = TextTrimming.None;
        body.Children.Add(note);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(pw);
        row.Children.Add(gen);
        body.Children.Add(row);
        body.Children.Add(err);

        var dlg = new ContentDialog { Title = "Şifre sıfırla", Content = body, PrimaryButtonText = "Şifreyi sıfırla",
            CloseButtonText = "Vazgeç", DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot };
        string done = "";
        dlg.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral keeps the dialog open while the async handler runs, and finally
            // completes it on every path, including the early return. Setting e.Cancel for a short
            // password or a failed request keeps the dialog open with the error shown, so the user
            // can retry or cancel.
            var d = e.GetDeferral();
            try
            {
                if (pw.Password.Length < PasswordMin)
                {
                    err.Title = $"Şifre en az {PasswordMin} karakter olmalı."; err.IsOpen = true; e.Cancel = true; return;
                }
                await App.Hub.Api.PostAsync(Endpoint, new { action = "reset_password", id = J.Int(u,"id") ?? 0, password = pw.Password });
                // done is set only after the request returns without an exception; a non-empty
                // done is the signal that the second dialog may be shown.
                done = pw.Password;
            }
            catch (Exception ex) { err.Title = ex.Message; err.IsOpen = true; e.Cancel = true; }
            finally { d.Complete(); }
        };
        // Closing with Vazgeç, or any path that leaves done empty, ends here with no change.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary || done == "") return;

        // Başarı diyaloğu — şifre kopyalanabilir olmalı.
        var copy = Ui.ActionButton("Kopyala", "\uE8C8", false);
        var box = new Border
        {
            Child = Ui.Text(done, 26, FontWeights.Bold, "#0E7490"),
            Padding = new Thickness(16, 8, 16, 10), CornerRadius = new CornerRadius(12), Background = Ui.B("#ECFEFF")
        };
        ((TextBlock)box.Child!).FontFamily = Ui.Mono;
        ((TextBlock)box.Child!).IsTextSelectionEnabled = true;
        // Copies through the Windows clipboard API and relabels the button; the password also
        // stays selectable in the box.
        copy.Click += (_, _) =>
        {
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dp.SetText(done);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
            copy.Content = "Kopyalandı";
        };
        var ok = new StackPanel { Spacing = 12 };
        ok.Children.Add(Ui.Text(name + " kullanıcısının yeni şifresi:", 14, FontWeights.Normal, "#0C1929"));
        var row2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        row2.Children.Add(box);
        row2.Children.Add(copy);
        ok.Children.Add(row2);
        ok.Children.Add(Ui.Text("Bu şifreyi kullanıcıya güvenli bir yolla iletin; tekrar gösterilmez.", 12.5, FontWeights.Normal, "#5A6B7D"));
        var shown = new ContentDialog { Title = "Şifre sıfırlandı", Content = ok, CloseButtonText = "Tamam", XamlRoot = XamlRoot };
        await shown.ShowAsync();
        status.Severity = InfoBarSeverity.Success; status.Title = "Tamam"; status.Message = "Şifre sıfırlandı.";
        status.IsOpen = true;
    }

    /// <summary>
    /// Asks for confirmation, then sends "deactivate" for an active user and "activate" otherwise.
    /// The default button is Close, so pressing Enter cancels without changing the account. Post
    /// reloads on success, which redraws the tile with the opposite action.
    /// </summary>
    private async Task ToggleActive(JsonNode u, InfoBar status)
    {
        var active = J.Bool(u, "active", false);
        var name = NameOf(u);
        var dlg = new ContentDialog
        {
            Title = active ? "Kullanıcıyı pasifleştir" : "Kullanıcıyı aktifleştir",
            Content = active
                ? name + " pasifleştirilsin mi? Giriş yapamaz; kayıtları silinmez, istediğiniz zaman tekrar aktifleştirebilirsiniz."
                : name + " tekrar aktif olsun mu? Mevcut şifresiyle giriş yapabilir.",
            PrimaryButtonText = active ? "Pasifleştir" : "Aktifleştir", CloseButtonText = "Vazgeç",
            DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        await Post(new { action = active ? "deactivate" : "activate", id = J.Int(u, "id") ?? 0 }, status, "İşlem yapılamadı");
    }

    // --- yeni / düzenle formu ---------------------------------

    private IEnumerable<JsonNode> Devices() => (data?["devices"] as JsonArray)?.OfType<JsonNode>() ?? [];

    /// <summary>
    /// Reads deviceIds as numbers cast to int, with null elements becoming 0, and duplicates
    /// collapse. A null user or a missing array gives an empty set, which is what a new user starts
    /// with. Example: [4, 9, 4] gives {4, 9}.
    /// </summary>
    private static HashSet<int> DeviceIds(JsonNode? u) =>
        (u?["deviceIds"] as JsonArray)?.Select(x => (int)(x?.GetValue<double>() ?? 0)).ToHashSet() ?? [];

    /// <summary>
    /// Picks the province preselected for new users: the key used by the most existing users, with
    /// ties going to the key seen first (keys a, b, b give b). If no user has a key, the first key
    /// of the location tree is used; with no tree, an empty string.
    /// </summary>
    private string DefaultProvince()
    {
        var top = Users.Select(x => J.Str(x, "provinceKey", "")).Where(x => x != "").GroupBy(x => x)
            .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
        return top ?? (data?["tree"] as JsonObject)?.Select(kv => kv.Key).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Suggests a username. The text is lowercased with Fmt.TR, the listed accented letters become
    /// ASCII, a–z and 0–9 are kept, whitespace, "-", "." and "_" become ".", and everything else is
    /// dropped. Runs of dots collapse to one, edge dots are trimmed, and the result is cut to 32
    /// characters. Example: "Çiftçi  Köyü-2" gives "ciftci..koyu.2", then "ciftci.koyu.2".
    /// </summary>
    private static string Slug(string s)
    {
        var map = new Dictionary<char, char>
        {
            ['ç'] = 'c', ['ğ'] = 'g', ['ı'] = 'i', ['ö'] = 'o', ['ş'] = 's', ['ü'] = 'u', ['â'] = 'a', ['î'] = 'i', ['û'] = 'u'
        };
        var sb = new StringBuilder();
        foreach (var ch in s.Trim().ToLower(Fmt.TR))
        {
            if (map.TryGetValue(ch, out var m)) sb.Append(m);
            else if (ch is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(ch);
            else if (char.IsWhiteSpace(ch) || ch is '-' or '.' or '_') sb.Append('.');
        }
        var slug = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\.{2,}", ".").Trim('.');
        return slug.Length <= 32 ? slug : slug[..32];
    }

    /// <summary>
    /// Numbered step header with a title and a wrapped hint; the hint is skipped when empty. It is
    /// wrapped in a StackPanel so callers can collapse the whole header, as ShowForm does for step
    /// 5.
    /// </summary>
    private static StackPanel Step(int n, string title, string hint)
    {
        var num = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = Ui.Gradient(0, 0, 1, 1, (0, "#22D3EE"), (1, "#2563EB")),
            Child = new TextBlock { Text = n.ToString(), FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = Ui.B("#FFFFFF"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(title, 15.5, FontWeights.Bold, "#0C1929"));
        if (hint != "")
        {
            var h = Ui.Text(hint, 12.5, FontWeights.Normal, "#5A6B7D");
            h.TextWrapping = TextWrapping.Wrap;
            h.TextTrimming = TextTrimming.None;
            text.Children.Add(h);
        }
        var grid = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 6, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(num);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return new StackPanel { Children = { grid } };
    }

    /// <summary>
    /// Replaces the side panel with the create form when u is null and the edit form otherwise. All
    /// form state lives in locals captured by the handlers: the pending photo, the removal flag,
    /// the chosen role, and whether the username was typed by hand. Nothing is sent until Save;
    /// both cancel controls go back through BackToDetail.
    /// </summary>
    private void ShowForm(JsonNode? u)
    {
        var isNew = u == null;
        var id = J.Int(u, "id") ?? 0;
        PanelHost.Children.Clear();
        var status = new InfoBar { IsOpen = false, IsClosable = true };

        var form = new StackPanel { Spacing = 14 };
        var head = new Grid();
        var titles = new StackPanel();
        titles.Children.Add(Ui.Text(isNew ? "Yeni kullanıcı" : "Bilgileri düzenle", 21, FontWeights.Bold, "#0C1929"));
        titles.Children.Add(Ui.Text(isNew ? "Hesap bilgilerini adım adım doldurun." : NameOf(u!) + "  ·  @" + J.Str(u!, "username", ""), 13, FontWeights.Normal, "#5A6B7D"));
        head.Children.Add(titles);
        var cancel = new Button { Width = 36, Height = 36, Padding = new Thickness(0), CornerRadius = new CornerRadius(18),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Content = Ui.Icon("\uE711", 12) };
        Ui.Paint(cancel, "#F1F5F9", "#0C1929", "#00000000", "#E2E8F0", "#0C1929");
        cancel.Click += (_, _) => BackToDetail();
        head.Children.Add(cancel);
        form.Children.Add(head);

        // --- Fotoğraf ------------------------------------------
        string? pendingPhoto = null;
        // Photo state. pendingPhoto holds a newly picked image as base64; removePhoto asks Save to
        // delete the stored avatar; ver is the version the form opened with. Picking clears
        // removePhoto and removing clears pendingPhoto, so Save acts on at most one of them.
        var removePhoto = false;
        var ver = J.Int(u, "avatar") ?? 0;
        var display = Forms.Txt(J.Str(u, "display", ""), placeholder: "Ad soyad");
        display.MaxLength = 120;
        display.HorizontalAlignment = HorizontalAlignment.Stretch;

        var photoHost = new Grid { Width = 88, Height = 88 };
        var dropPhoto = Ui.ActionButton("Kaldır", "\uE74D", false);
        // Redraws the 88-pixel preview: the pending image if there is one, otherwise the stored
        // avatar, or version 0 once removal is marked. It is labelled with the trimmed display
        // text, or "?" when empty. The remove button is visible while something can be removed: a
        // pending pick, or a stored avatar not yet marked for removal.
        async Task RefreshPhoto()
        {
            var name = display.Text.Trim() == "" ? "?" : display.Text.Trim();
            Grid preview;
            if (pendingPhoto != null) preview = await Avatars.PreviewAsync(pendingPhoto, name, 88);
            else preview = Avatars.View(id, removePhoto ? 0 : ver, name, 88);
            photoHost.Children.Clear();
            photoHost.Children.Add(preview);
            dropPhoto.Visibility = pendingPhoto != null || ver > 0 && !removePhoto ? Visibility.Visible : Visibility.Collapsed;
        }

        var pick = Ui.ActionButton("Fotoğraf seç", "\uE722", false);
        pick.Click += async (_, _) =>
        {
            try
            {
                var data64 = await Avatars.PickAsBase64();
                if (data64 != null) { pendingPhoto = data64; removePhoto = false; await RefreshPhoto(); }
            }
            catch (Exception ex) { Fail(status, "Fotoğraf okunamadı", ex.Message); }
        };
        // Marks removal only when a stored avatar exists; for a user without one it just discards
        // the pending pick.
        dropPhoto.Click += async (_, _) => { pendingPhoto = null; removePhoto = ver > 0; await RefreshPhoto(); };

        form.Children.Add(Step(1, "Profil fotoğrafı", "İsteğe bağlı. Kare kırpılıp küçültülür; listede ve kullanıcı kartında görünür."));
        var photoStack = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        btns.Children.Add(pick);
        btns.Children.Add(dropPhoto);
        photoStack.Children.Add(btns);
        photoStack.Children.Add(Ui.Text("JPG, PNG veya WEBP", 12, FontWeights.Normal, "#5A6B7D"));
        var photoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(40, 0, 0, 0) };
        photoRow.Children.Add(photoHost);
        photoRow.Children.Add(photoStack);
        form.Children.Add(photoRow);

        // --- Kişisel bilgiler + rol ---------------------------
        form.Children.Add(Step(2, "Kişisel bilgiler", isNew ? "Kullanıcı adı adından önerilir; isterseniz değiştirin." : "Kullanıcı adı değiştirilemez. Şifre için kart üzerindeki Şifre sıfırla'yı kullanın."));
        var phone = Forms.Txt(J.Str(u, "phone", ""), placeholder: "05xx xxx xx xx");
        phone.MaxLength = 30;
        phone.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The username is read-only when editing, and the update payload sends its unchanged text.
        var username = Forms.Txt(J.Str(u, "username", ""), double.NaN, "ad.soyad", true);
        username.HorizontalAlignment = HorizontalAlignment.Stretch;
        username.IsReadOnly = !isNew;
        var password = new PasswordBox { CornerRadius = new CornerRadius(10), PlaceholderText = $"En az {PasswordMin} karakter", PasswordRevealMode = PasswordRevealMode.Hidden };
        var gen = Ui.ActionButton("Üret", "\uE8D7", false);
        gen.Click += (_, _) => { password.Password = GeneratePassword(); password.PasswordRevealMode = PasswordRevealMode.Peek; };

        // Kullanıcı adı, elle değiştirilmedikçe ad soyadından türetilir.
        var userTouched = !isNew;
        // suppress marks programmatic writes to the username box, so TextChanged does not count
        // them as manual edits. userTouched starts true when editing, so an existing username is
        // never overwritten. For a new user it stays false until the user types in the username
        // box; after that the name is no longer derived.
        var suppress = false;
        username.TextChanged += (_, _) => { if (!suppress) userTouched = true; };
        display.TextChanged += async (_, _) =>
        {
            if (!userTouched) { suppress = true; username.Text = Slug(display.Text); suppress = false; }
            if (pendingPhoto == null) await RefreshPhoto();   // baş harfler avatar yokken güncellenir
        };

        var personal = new StackPanel { Spacing = 12, Margin = new Thickness(40, 0, 0, 0) };
        personal.Children.Add(Forms.Row(2, Forms.Field("Ad soyad *", display), Forms.Field("Telefon", phone)));
        // The password box and its generator exist only in the create form.
        if (isNew)
        {
            var pwRow = new Grid { ColumnSpacing = 8 };
            pwRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pwRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pwRow.Children.Add(password);
            Grid.SetColumn(gen, 1);
            pwRow.Children.Add(gen);
            personal.Children.Add(Forms.Row(2, Forms.Field("Kullanıcı adı *", username, "Harf, rakam, nokta, tire (3–64)."),
                Forms.Field("Şifre *", pwRow)));
        }
        else personal.Children.Add(Forms.Field("Kullanıcı adı", username));
        form.Children.Add(personal);

        form.Children.Add(Step(3, "Rol", "Kullanıcının neleri görüp değiştirebileceğini belirler."));
        var roles = (data?["roles"] as JsonArray)?.OfType<JsonNode>().ToList() ?? [];
        // The form offers no admin role, so an admin record would open as muhtar; new users also
        // default to muhtar. role is a captured local that card taps change and Save reads.
        var role = J.Str(u, "role", "muhtar");
        if (role == "admin") role = "muhtar";
        var roleCards = new Dictionary<string, Border>();
        var rolePanel = new Grid { ColumnSpacing = 10, Margin = new Thickness(40, 0, 0, 0) };

        // The picker is seeded from the snapshot's tree: a new user gets the most common province,
        // an existing user their stored province, district and settlement.
        var picker = new LocationPicker(data?["tree"], isNew ? DefaultProvince() : J.Str(u, "provinceKey", ""), J.Str(u, "districtKey", ""), J.Str(u, "settlement", ""));
        // Checklist items cover every device in the snapshot and start checked with the user's
        // current assignment; RefreshRoleCards decides which items are visible.
        var all = Devices().Select(d => new DeviceChecklist.Item(J.Int(d, "id") ?? 0, J.Str(d, "name", "") + "  ·  " + J.Str(d, "code", ""),
            J.Str(d, "location", ""), J.Str(d, "district", ""), J.Str(d, "settlement", ""))).ToList();
        var checklist = new DeviceChecklist(all, DeviceIds(u));
        // Step 5 is created here because RefreshRoleCards toggles its visibility, but it is added
        // to the form after step 4, so the steps still read 1 to 5.
        var devStep = Step(5, "Atanan istasyonlar", "Muhtar yalnız seçilen istasyonları görür ve pompa aç / kapat yapabilir. Seçili köy / mahalledeki istasyonlar listelenir.");
        var devView = checklist.View(230);
        devView.Margin = new Thickness(40, 0, 0, 0);

        int c = 0;
        // Adds one equal-width card per role in the response, in response order. Keys other than
        // il and ilce get the muhtar glyph. With no roles in the response the panel stays empty
        // and role keeps its default.
        foreach (var r in roles)
        {
            var key = J.Str(r, "key", "");
            rolePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var glyph = key switch { "il" => "\uE7EF", "ilce" => "\uE707", _ => "\uE80F" };
            var inner = new StackPanel { Spacing = 4 };
            var icon = Ui.Icon(glyph, 18, "#0891B2");
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            inner.Children.Add(icon);
            inner.Children.Add(Ui.Text(J.Str(r, "label", ""), 14, FontWeights.Bold, "#0C1929"));
            var desc = Ui.Text(J.Str(r, "description", ""), 11.5, FontWeights.Normal, "#5A6B7D");
            desc.TextWrapping = TextWrapping.Wrap;
            desc.TextTrimming = TextTrimming.None;
            desc.MaxLines = 3;
            inner.Children.Add(desc);
            var card = new Border
            {
                Child = inner, Padding = new Thickness(12, 10, 12, 12), CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1.5)
            };
            roleCards[key] = card;
            var clickable = Ui.Clickable(card);
            // A tap only changes the local role and restyles the form; nothing is sent until Save.
            clickable.Tapped += (_, _) => { role = key; RefreshRoleCards(); };
            Grid.SetColumn(clickable, c++);
            rolePanel.Children.Add(clickable);
        }
        form.Children.Add(rolePanel);

        form.Children.Add(Step(4, "Yetki alanı", "İl yöneticisi tüm ili, ilçe yöneticisi ilçesini, muhtar köyünü / mahallesini görür."));
        var hier = new StackPanel { Spacing = 12, Margin = new Thickness(40, 0, 0, 0) };
        hier.Children.Add(picker.ProvinceField);
        hier.Children.Add(picker.DistrictField);
        hier.Children.Add(picker.SettlementField);
        form.Children.Add(hier);
        // Changing province, district or settlement re-runs RefreshRoleCards, so the station list
        // follows the chosen village.
        picker.Changed += RefreshRoleCards;

        // Applies the current role everywhere. It highlights the role's card, shows the district
        // field for every role except il, and shows the settlement field and station step only for
        // muhtar. The checklist is filtered to devices whose district and settlement equal the
        // picker's; for any other role the filter matches nothing. Runs once at build time and
        // after every role or location change.
        void RefreshRoleCards()
        {
            foreach (var (key, card) in roleCards)
            {
                var sel = key == role;
                card.Background = Ui.B(sel ? "#ECFEFF" : "#FFFFFF");
                card.BorderBrush = Ui.B(sel ? "#0891B2" : "#E2EAF2");
            }
            picker.ShowDistrict(role != "il");
            picker.ShowSettlement(role == "muhtar");
            devStep.Visibility = devView.Visibility = role == "muhtar" ? Visibility.Visible : Visibility.Collapsed;
            checklist.Filter(it => role == "muhtar" && it.District == picker.DistrictKey && it.Settlement == picker.SettlementLabel);
        }

        form.Children.Add(devStep);
        form.Children.Add(devView);
        // Called once explicitly so the first role's fields and station list are correct before
        // any change. RefreshPhoto is started without awaiting to draw the first preview.
        RefreshRoleCards();
        _ = RefreshPhoto();
        form.Children.Add(status);

        var save = Ui.ActionButton(isNew ? "Kullanıcıyı oluştur" : "Değişiklikleri kaydet", "\uE74E", true);
        var cancelBtn = Ui.ActionButton("Vazgeç", "\uE711", false);
        cancelBtn.Click += (_, _) => BackToDetail();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 4, 0, 0) };
        actions.Children.Add(save);
        actions.Children.Add(cancelBtn);
        form.Children.Add(actions);

        // Client checks run in order and stop at the first failure: the display name; for new
        // users, the username pattern and the password length; then the scope fields the role
        // needs. Example: role ilce with a province but no district fails with "İl ve ilçe seçin."
        save.Click += async (_, _) =>
        {
            status.IsOpen = false;
            if (display.Text.Trim() == "") { Fail(status, "Eksik bilgi", "Ad soyad zorunludur."); return; }
            // Allows 3 to 64 letters, digits, dots, underscores and hyphens. It is checked only
            // when creating, because the field is read-only otherwise.
            if (isNew && !System.Text.RegularExpressions.Regex.IsMatch(username.Text.Trim(), "^[a-zA-Z0-9._-]{3,64}$"))
            { Fail(status, "Kullanıcı adı uygun değil", "3–64 karakter; harf, rakam, nokta ve tire kullanılabilir."); return; }
            if (isNew && password.Password.Length < PasswordMin) { Fail(status, "Şifre kısa", $"Şifre en az {PasswordMin} karakter olmalı."); return; }
            if (picker.ProvinceKey == "" || (role != "il" && picker.DistrictKey == "") ||
                (role == "muhtar" && picker.SettlementLabel == ""))
            {
                Fail(status, "Yetki alanı eksik", role == "muhtar" ? "İl, ilçe ve köy / mahalle seçin." : role == "ilce" ? "İl ve ilçe seçin." : "İl seçin.");
                return;
            }
            // The button stays disabled during the request and is re-enabled only on failure; on
            // success LoadAsync replaces the whole form.
            save.IsEnabled = false;
            try
            {
                // The payload clears fields the role does not use: no district for il, no
                // settlement unless muhtar, and an empty device list unless muhtar. Updates send
                // an empty password.
                var res = await App.Hub.Api.PostAsync(Endpoint, new
                {
                    action = isNew ? "create" : "update", id,
                    username = username.Text.Trim(), password = isNew ? password.Password : "",
                    displayName = display.Text.Trim(), phone = phone.Text.Trim(), role,
                    provinceKey = picker.ProvinceKey, districtKey = role == "il" ? "" : picker.DistrictKey,
                    settlement = role == "muhtar" ? picker.SettlementLabel : "", deviceIds = role == "muhtar" ? checklist.Selected : new List<int>()
                });

                // Uses the response id when it is above 0; otherwise the form's own id is kept.
                var savedId = J.Int(res, "id") is > 0 and var nid ? nid : id;
                var message = J.Str(res, "message", "Kaydedildi.");
                // The photo change runs after the account save, because a new user has no id
                // before it. A photo failure neither undoes nor fails the save; its error is
                // appended to the message shown after the reload.
                try
                {
                    if (pendingPhoto != null && savedId > 0) await Avatars.UploadAsync(savedId, pendingPhoto);
                    else if (removePhoto && savedId > 0) await Avatars.DeleteAsync(savedId);
                }
                catch (Exception ex) { message += " Fotoğraf kaydedilemedi: " + ex.Message; }

                // Reloads, selecting the saved user, and shows the combined message in its detail
                // card.
                await LoadAsync(savedId, message);
            }
            catch (Exception ex) { Fail(status, "Kaydedilemedi", ex.Message); save.IsEnabled = true; }
        };
        PanelHost.Children.Add(Ui.Card(form, 22));
        // For a new user the name box is focused once it has loaded into the page.
        if (isNew) display.Loaded += (_, _) => display.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Leaves the form without saving. It shows the selected user's detail from the unchanged
    /// snapshot, or the empty-state card when nothing is selected.
    /// </summary>
    private void BackToDetail()
    {
        if (Find(selectedId) is { } u) ShowDetail(u);
        else ShowEmpty();
    }
}
