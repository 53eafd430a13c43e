/*
 * Builds and runs an event timeline screen entirely in code. The constructor fills the named XAML
 * hosts with a header, a filter rail and a timeline card. Each navigation to the page starts a
 * 30-second timer that reloads events. LoadAsync replaces the shared `all` list, sorted newest
 * first, and records any error. Every change (load, search keystroke, filter click) goes through
 * Render, which recomputes the filtered views from `all` and the kind, range, station and search
 * state, then rebuilds the side rows, the summary chips and the day-grouped timeline. Rows that
 * SlotOf maps to a well or the tank open that device when tapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obdavel.Scada.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Obdavel.Scada.Views;

public sealed partial class EventsPage : Page
{
    /// <summary>
    /// Key must match a value KindOf returns. Row uses Color for the axis dot and the pill
    /// background, Soft as the start of the card gradient and Border for the card border.
    /// </summary>
    private sealed record Kind(string Key, string Label, string Badge, string Glyph, string Color, string Soft, string Border);

    /// <summary>
    /// Order matters: RenderSummary takes the first three entries for its chips, so "diger" must
    /// stay last to be left out, and the side rail lists kinds in this order. Every key KindOf can
    /// return is present, so the First lookups in ToneOf and Row always find a match.
    /// </summary>
    private static readonly Kind[] Kinds =
    [
        new("ariza", "Arıza", "ARIZA", "\uE7BA", "#DC2626", "#FEF2F2", "#FECACA"),
        new("elektrik", "Elektrik", "ELEKTRİK", "\uE945", "#EA580C", "#FFF7ED", "#FED7AA"),
        new("guvenlik", "Kapı / güvenlik", "GÜVENLİK", "\uE72E", "#DB2777", "#FDF2F8", "#FBCFE8"),
        new("diger", "Bilgi / sistem", "BİLGİ", "\uE946", "#0891B2", "#F0FBFF", "#CBE9F5"),
    ];

    /// <summary>
    /// Used for events whose title matches one of ToneOf's listed words. Its key "ok" is never
    /// produced by KindOf, so it is reached only through ToneOf, and record equality with any Kinds
    /// entry is never true.
    /// </summary>
    private static readonly Kind OkKind = new("ok", "", "NORMAL", "\uE73E", "#059669", "#F0FDF4", "#BBF7D0");

    /// <summary>
    /// Holds the last successful load, newest first. Every filter, count and summary is recomputed
    /// from it in Render, and it is left untouched when a load fails.
    /// </summary>
    private readonly List<EventItem> all = new();
    /// <summary>
    /// kind is "all" or a Kinds key, range is one of the rangeBtns keys, and station is "" for all
    /// stations or an exact station name. Only click handlers change these, and each one calls
    /// Render afterwards.
    /// </summary>
    private string kind = "all";
    private string range = "7g";
    private string station = "";
    /// <summary>
    /// Set by a failed load or clear and reset by the next successful load. While it is non-null,
    /// RenderTimeline shows it instead of any rows.
    /// </summary>
    private string? loadError;

    private readonly TextBox search = new()
    {
        PlaceholderText = "Ara: istasyon, olay…",
        Height = 40,
        CornerRadius = new CornerRadius(11),
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    private readonly StackPanel kindList = new() { Spacing = 4 };
    private readonly StackPanel stationList = new() { Spacing = 4 };
    /// <summary>
    /// Filled in BuildSide, keyed by range key, so Render can restyle the selected button.
    /// </summary>
    private readonly Dictionary<string, Button> rangeBtns = new();
    private readonly StackPanel timeline = new() { Spacing = 2 };
    private readonly ProgressRing ring = new() { Width = 22, Height = 22, IsActive = false };
    private readonly StackPanel sumChips = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Assigned in BuildTimelineCard. Render writes to it, so BuildTimelineCard must run before the
    /// first Render.
    /// </summary>
    private TextBlock countText = default!;
    /// <summary>
    /// A new timer is created on every navigation to the page and stopped on navigation away.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? timer;

    public EventsPage()
    {
        // InitializeComponent must come first because the Build methods add content to the named
        // XAML hosts HeadHost, SideScroll and TimelineCard.
        this.InitializeComponent();
        BuildHead();
        BuildSide();
        BuildTimelineCard();
        // Each keystroke re-filters the already loaded list; no reload is made.
        search.TextChanged += (_, _) => Render();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Ticks reload every 30 seconds. The awaited LoadAsync below fills the page without
        // waiting for the first tick.
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(30);
        timer.Tick += async (_, _) => await LoadAsync();
        timer.Start();
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Stopping the timer halts reloads while the page is not shown; OnNavigatedTo creates a
        // fresh one next time.
        timer?.Stop();
    }

    // ==================================================================
    // Header
    // ==================================================================
    private void BuildHead()
    {
        var icon = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(14),
            Background = Ui.Gradient(0, 0, 1, 1, (0, "#22D3EE"), (1, "#2563EB")),
            Child = Ui.Icon("\uEA8F", size: 20),
        };

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Ui.Text("Olaylar ve bildirimler", size: 22, weight: FontWeights.Bold, color: "#0C1929"));
        titles.Children.Add(Ui.Text("Arıza, elektrik kesintisi, kapı / güvenlik ve sistem kayıtları", 13, color: "#5A6B7D"));

        var clear = Ui.ActionButton("Listeyi temizle", "\uE894");
        clear.Click += async (_, _) => await ClearAsync();
        // Clearing is offered only outside demo mode, and the visibility is fixed once, when the
        // header is built.
        clear.Visibility = App.Hub.IsDemoMode ? Visibility.Collapsed : Visibility.Visible;

        var refresh = Ui.ActionButton("Yenile", "\uE72C");
        refresh.Click += async (_, _) => await LoadAsync();

        var rightBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        rightBar.Children.Add(ring);
        rightBar.Children.Add(clear);
        rightBar.Children.Add(refresh);

        // Icon and titles take their natural width, the summary chips take the remaining width,
        // and the ring and buttons sit in the last column.
        var bar = new Grid { ColumnSpacing = 14 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        bar.Children.Add(icon);
        Grid.SetColumn(titles, 1);
        bar.Children.Add(titles);

        sumChips.Margin = new Thickness(18, 0, 0, 0);
        Grid.SetColumn(sumChips, 2);
        bar.Children.Add(sumChips);

        Grid.SetColumn(rightBar, 3);
        bar.Children.Add(rightBar);

        HeadHost.Children.Add(bar);
    }

    // ==================================================================
    // Left filter rail
    // ==================================================================
    private void BuildSide()
    {
        var stack = new StackPanel { Spacing = 16 };

        stack.Children.Add(search);

        stack.Children.Add(SideHead("KATEGORİ"));
        stack.Children.Add(kindList);

        stack.Children.Add(SideHead("ZAMAN"));
        var rangeGrid = new Grid { ColumnSpacing = 4, Padding = new Thickness(4) };
        var col = 0;
        // Each key must match what InRange checks; any key other than "all" and "24s" is treated
        // as seven days.
        foreach (var (key, label) in new (string Key, string Label)[] { ("24s", "24 saat"), ("7g", "7 gün"), ("all", "Tümü") })
        {
            rangeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var b = new Button
            {
                Content = label,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(9),
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
            };
            Ui.Paint(b, "#00000000", "#5A6B7D", "#00000000", "#80FFFFFF", "#0C1929");
            // The click stores the key captured for this button and re-renders; the selected look
            // is applied in Render, not here.
            b.Click += (_, _) => { range = key; Render(); };
            Grid.SetColumn(b, col++);
            rangeGrid.Children.Add(b);
            rangeBtns[key] = b;
        }
        stack.Children.Add(new Border { Child = rangeGrid, CornerRadius = new CornerRadius(12), Background = Ui.B("#EAF0F5") });

        stack.Children.Add(SideHead("İSTASYON"));
        stack.Children.Add(stationList);

        SideScroll.Content = Ui.Card(stack, padding: 16);
    }

    private static TextBlock SideHead(string text) =>
        Ui.Text(text, 11, FontWeights.Bold, "#5A6B7D", characterSpacing: 80);

    // ==================================================================
    // Timeline
    // ==================================================================
    private void BuildTimelineCard()
    {
        // countText and the section title share the grid's single cell; right alignment keeps the
        // count on the opposite side from the title.
        countText = Ui.Text("", 12.5, FontWeights.SemiBold, "#5A6B7D");
        countText.HorizontalAlignment = HorizontalAlignment.Right;
        countText.VerticalAlignment = VerticalAlignment.Center;

        var head = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(Ui.SectionTitle("\uE81C", "Zaman çizelgesi"));
        head.Children.Add(countText);

        // Horizontal scrolling is disabled so wrapped messages stay within the card width.
        var list = new ScrollViewer { Content = timeline, HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 10, 0) };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(head);
        Grid.SetRow(list, 1);
        grid.Children.Add(list);

        var card = Ui.Card(grid, padding: 18);
        card.VerticalAlignment = VerticalAlignment.Stretch;
        TimelineCard.Child = card;
    }

    // ==================================================================
    // Data
    // ==================================================================
    private async Task LoadAsync()
    {
        // finally clears the ring whether the call succeeds or throws.
        ring.IsActive = true;
        try
        {
            var list = await App.Hub.GetEventsAsync();
            all.Clear();
            // Events without a time are treated as DateTime.MinValue and so sort last.
            // RenderTimeline relies on this order so days appear newest first and the undated
            // group comes last.
            all.AddRange(list.OrderByDescending(x => x.At ?? DateTime.MinValue));
            loadError = null;
        }
        catch (Exception ex)
        {
            // On failure the previous list is kept and only the message is stored; Render still
            // runs below so the error appears.
            loadError = ex.Message;
        }
        finally
        {
            ring.IsActive = false;
        }
        Render();
    }

    private async Task ClearAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Olay listesini temizle",
            Content = "Şu ana kadarki olaylar listenizden kaldırılsın mı? Yalnız sizin görünümünüz etkilenir; kayıtlar sunucuda kalır.",
            PrimaryButtonText = "Temizle",
            CloseButtonText = "Vazgeç",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        // Only the primary button proceeds; any other result, including the default Close button,
        // leaves everything unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        try
        {
            // EventLog is cleared and the list reloaded only after the server call returns without
            // throwing. If the post throws, neither later step runs.
            await App.Hub.Api.PostAsync("api/mobile/events-clear.php", new { });
            EventLog.Clear();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Failure reuses loadError, so the timeline shows this message until a later load
            // succeeds and resets it.
            loadError = "Temizlenemedi: " + ex.Message;
            Render();
        }
    }

    /// <summary>
    /// First match wins: category "guvenlik", then "elektrik" or "şebeke gerilimi" in the title or
    /// message, then category "ariza", else "diger". Example: an event with category "ariza" and
    /// title "Elektrik kesildi" returns "elektrik".
    /// </summary>
    private static string KindOf(EventItem e)
    {
        if (e.Category == "guvenlik") return "guvenlik";
        // Title and message are joined with a space and lowercased with Fmt.TR so the word checks
        // below ignore case.
        var l = (e.Title + " " + e.Message).ToLower(Fmt.TR);
        if (l.Contains("elektrik") || l.Contains("şebeke gerilimi")) return "elektrik";
        if (e.Category == "ariza") return "ariza";
        return "diger";
    }

    /// <summary>
    /// Only the title is checked here, unlike KindOf. A title containing any listed word returns
    /// OkKind whatever the category; otherwise the event takes the Kinds entry for its KindOf key.
    /// </summary>
    private static Kind ToneOf(EventItem e)
    {
        var l = e.Title.ToLower(Fmt.TR);
        if (l.Contains("geldi") || l.Contains("normal") || l.Contains("dolduruldu")
            || l.Contains("düzeldi") || l.Contains("giderildi") || l.Contains("kapandı") || l.Contains("kaldırıldı"))
            return OkKind;
        var k = KindOf(e);
        return Kinds.First(x => x.Key == k);
    }

    /// <summary>
    /// Events without a time pass every range. The cutoff is recomputed from DateTime.Now on each
    /// call, so the window moves with every render: at 10:00 with "24s", an event at 09:59 the
    /// previous day is dropped.
    /// </summary>
    private bool InRange(EventItem e)
    {
        if (range == "all" || e.At is null) return true;
        var from = DateTime.Now - (range == "24s" ? TimeSpan.FromHours(24) : TimeSpan.FromDays(7));
        return e.At >= from;
    }

    // ==================================================================
    // Render
    // ==================================================================
    private void Render()
    {
        // The selected button and the others get different colors, reapplied on every render so
        // the look always follows range.
        foreach (var (key, b) in rangeBtns)
            Ui.SetLook(b, key == range ? "#FFFFFF" : "#00000000", key == range ? "#0E7490" : "#5A6B7D", "#00000000");

        // Search is a lowercased substring match over title, message and station joined together;
        // an empty or whitespace-only box matches everything.
        var q = (search.Text ?? "").Trim().ToLower(Fmt.TR);
        var inRange = all.Where(InRange).Where(e =>
            q == "" || (e.Title + " " + e.Message + " " + e.Station).ToLower(Fmt.TR).Contains(q)).ToList();

        // Kind rows count byStation (station filter applied, kind ignored) and station rows count
        // byKind (kind filter applied, station ignored), so each number is what clicking that row
        // would show. Example: with station A selected, the "ariza" row counts A's ariza events
        // within the range and search.
        var byStation = inRange.Where(e => station == "" || e.Station == station).ToList();

        kindList.Children.Clear();
        kindList.Children.Add(SideRow("all", "Tümü", byStation.Count, "\uE8FD", "#0891B2", kind == "all", () => kind = "all"));
        foreach (var k in Kinds)
        {
            var key = k.Key;
            kindList.Children.Add(SideRow(key, k.Label, byStation.Count(e => KindOf(e) == key), k.Glyph, k.Color, kind == key, () => kind = key));
        }

        var byKind = inRange.Where(e => kind == "all" || KindOf(e) == kind).ToList();

        stationList.Children.Clear();
        stationList.Children.Add(SideRow("", "Tüm istasyonlar", byKind.Count, "\uE80F", "#0891B2", station == "", () => station = ""));
        // Stations come from `all`, not the filtered lists, so a station stays listed with a zero
        // count when filters exclude its events. Empty names are skipped, and names are sorted
        // case-insensitively with Fmt.TR.
        foreach (var g in all.Where(e => e.Station != "")
                     .GroupBy(e => e.Station).OrderBy(g => g.Key, StringComparer.Create(Fmt.TR, true)))
        {
            var name = g.Key;
            // A name that contains "depo" and does not start with "Kuyu" gets the tank image; any
            // other name gets the pump image. Row applies the same rule.
            var isDepo = !name.StartsWith("Kuyu", StringComparison.OrdinalIgnoreCase)
                      && name.Contains("depo", StringComparison.OrdinalIgnoreCase);
            // The "st:" prefix keeps a station whose name equals a kind key from getting the
            // colored badge SideRow gives those keys.
            stationList.Children.Add(SideRow("st:" + name, name, byKind.Count(e => e.Station == name), isDepo ? "tank.png" : "pompa.png", "#0891B2", station == name, () => station = name));
        }

        // The final rows apply all four filters; the count text is left blank when nothing
        // matches.
        var rows = byKind.Where(e => station == "" || e.Station == station).ToList();
        countText.Text = rows.Count == 0 ? "" : rows.Count + " kayıt";

        RenderSummary();
        RenderTimeline(rows);
    }

    /// <summary>
    /// Returns a button that runs select and then Render, so the new filter applies at once. key
    /// only decides the badge color.
    /// </summary>
    private UIElement SideRow(string key, string label, int count, string icon, string color, bool active, Action select)
    {
        // An icon ending in ".png" is shown as an Image; anything else goes to Ui.Icon, with the
        // accent color when the row is active.
        FrameworkElement glyph = icon.EndsWith(".png")
            ? new Image { Source = Ui.Img(icon), Width = 22, Height = 22, Stretch = Stretch.Uniform }
            : Ui.Icon(icon, size: 13, color: active ? "#0E7490" : color);

        var well = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(9),
            Background = Ui.B(color, active ? 0.16 : 0.1),
            Child = glyph,
        };
        var text = Ui.Text(label, 14, active ? FontWeights.Bold : FontWeights.SemiBold, active ? "#0E7490" : "#0C1929");
        text.VerticalAlignment = VerticalAlignment.Center;

        // The badge takes the row color only for the three alert keys, and only when their count
        // is above zero. The "all" and "diger" rows and every station row keep the neutral badge.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(9, 1, 9, 2),
            MinWidth = 28,
            Background = Ui.B(count > 0 && (key == "ariza" || key == "elektrik" || key == "guvenlik") ? color : "#E8EEF4"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var badgeText = new TextBlock
        {
            Text = count.ToString(Fmt.TR),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Ui.B(count > 0 && (key == "ariza" || key == "elektrik" || key == "guvenlik") ? "#FFFFFF" : "#5A6B7D"),
        };
        badge.Child = badgeText;

        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(well);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);

        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 10, 6),
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
        };
        Ui.Paint(button,
            background: active ? "#ECFEFF" : "#00000000", foreground: "#0C1929",
            border: active ? "#A5E3F2" : "#00000000",
            hoverBg: "#F1F6FA", hoverFg: "#0C1929");
        button.UseSystemFocusVisuals = false;
        button.Click += (_, _) => { select(); Render(); };
        return button;
    }

    /// <summary>
    /// Ignores every filter: it reads `all`, keeps the last 24 hours plus undated events, and
    /// counts only events whose tone is not OkKind. Example: an ariza fault plus a later ariza
    /// event titled "... giderildi" gives a count of 1.
    /// </summary>
    private void RenderSummary()
    {
        sumChips.Children.Clear();
        var recent = all.Where(e => e.At == null || e.At >= DateTime.Now.AddHours(-24)).ToList();
        // Take(3) relies on the Kinds order to show ariza, elektrik and guvenlik and leave out
        // diger.
        foreach (var k in Kinds.Take(3))
        {
            var c = recent.Count(e => KindOf(e) == k.Key && ToneOf(e) != OkKind);
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            label.Children.Add(Ui.Icon(k.Glyph, size: 12, color: c > 0 ? "#FFFFFF" : k.Color));
            label.Children.Add(Ui.Text($"{c} {k.Label.ToLower(Fmt.TR)}", 13, FontWeights.Bold, c > 0 ? "#FFFFFF" : "#0C1929"));
            sumChips.Children.Add(new Border
            {
                Child = label,
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(12, 6, 14, 7),
                Background = Ui.B(c > 0 ? k.Color : "#FFFFFF"),
                BorderBrush = Ui.B(c > 0 ? k.Color : "#DFE9F2"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // The cast reaches the element just added as the last child, to center it vertically.
        sumChips.Children.Add(Ui.Text("son 24 saat", 12.5, FontWeights.SemiBold, "#5A6B7D"));
        ((TextBlock)sumChips.Children[^1]).VerticalAlignment = VerticalAlignment.Center;
    }

    private void RenderTimeline(List<EventItem> rows)
    {
        timeline.Children.Clear();

        // An error takes precedence over any rows, although the side counts still come from the
        // previously loaded list.
        if (loadError != null)
        {
            timeline.Children.Add(EmptyState("\uE7BA", "#D97706", "Olaylar alınamadı", loadError, false));
            return;
        }
        if (rows.Count == 0)
        {
            // If `all` has events, the empty result comes from the filters; otherwise nothing was
            // loaded at all.
            var filtered = all.Count > 0;
            timeline.Children.Add(filtered
                ? EmptyState("\uE721", "#0891B2", "Bu süzgeçte kayıt yok", "Kategori, zaman veya istasyon seçimini değiştirin.", true)
                : EmptyState("\uE73E", "#059669", "Kayıt yok — her şey yolunda",
                             "Arıza, elektrik kesintisi veya kapı olayı olduğunda burada anında görünür.", false));
            return;
        }

        var today = DateTime.Today;
        // GroupBy keeps first-appearance order, so with rows newest first the groups run from the
        // latest day down, and the undated group comes last.
        foreach (var g in rows.GroupBy(e => e.At?.Date))
        {
            // Today shows "BUGÜN", yesterday "DÜN", other dates the uppercased "d MMMM dddd" text
            // in Fmt.TR, and undated events "TARİH YOK". The comparison uses the `today` value
            // taken once per render.
            var day = g.Key is { } d && d == today ? "BUGÜN" : g.Key is { } d2 && d2 == today.AddDays(-1) ? "DÜN" : g.Key is { } d3 ? Fmt.Upper(d3.ToString("d MMMM dddd", Fmt.TR)) : "TARİH YOK";
            // The formatted date is added beside the label only for today, yesterday or later,
            // where the label itself does not carry the date.
            var sub = g.Key is { } d4 && d4 >= today.AddDays(-1) ? d4.ToString("d MMMM dddd", Fmt.TR) : "";

            // timeline.Children.Count is zero only before the first header, which therefore gets a
            // smaller top margin than later ones.
            var head = new Grid { Margin = new Thickness(0, timeline.Children.Count == 0 ? 2 : 14, 0, 6) };
            var titles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            titles.Children.Add(Ui.Text(day, 12.5, FontWeights.Black, "#0C1929", characterSpacing: 80));
            if (sub != "")
                titles.Children.Add(Ui.Text(sub, 12.5, FontWeights.SemiBold, "#5A6B7D"));
            head.Children.Add(titles);
            var count = Ui.Text(g.Count() + " olay", 12, FontWeights.SemiBold, "#5A6B7D");
            count.HorizontalAlignment = HorizontalAlignment.Right;
            head.Children.Add(count);
            timeline.Children.Add(head);

            var items = g.ToList();
            for (var i = 0; i < items.Count; i++)
                timeline.Children.Add(Row(items[i], i == items.Count - 1));
        }
    }

    /// <summary>
    /// Centered placeholder used for errors and empty results; the description wraps within 460
    /// pixels.
    /// </summary>
    private static UIElement EmptyState(string glyph, string color, string title, string text, bool showReset)
    {
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 60) };

        var well = new Border
        {
            Width = 74,
            Height = 74,
            CornerRadius = new CornerRadius(37),
            Background = Ui.B(color, 0.12),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = Ui.Icon(glyph, 30, color),
        };
        stack.Children.Add(well);

        var t = Ui.Text(title, 19, FontWeights.Bold, "#0C1929");
        t.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(t);

        var sub = Ui.Text(text, 13.5, color: "#5A6B7D");
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        sub.TextWrapping = TextWrapping.Wrap;
        sub.TextAlignment = TextAlignment.Center;
        sub.MaxWidth = 460;
        stack.Children.Add(sub);

        return stack;
    }

    /// <summary>
    /// The pill text comes from the kind, but every color comes from the tone. A matched recovery
    /// title therefore shows "NORMAL" in OkKind colors even if KindOf says "elektrik".
    /// </summary>
    private static UIElement Row(EventItem e, bool last)
    {
        var tone = ToneOf(e);
        var kind = KindOf(e);
        // KindOf only returns keys present in Kinds, so First always finds one.
        var info = Kinds.First(x => x.Key == kind);

        // time column
        var timeCol = new StackPanel { Width = 64, Margin = new Thickness(0, 9, 0, 0) };
        // Undated events show a dash in place of the time.
        var time = Ui.Text(
            e.At is { } at ? at.ToString("HH:mm") : "—",
            17, FontWeights.Bold, "#0C1929");
        time.FontFamily = Ui.Mono;
        time.HorizontalAlignment = HorizontalAlignment.Right;
        var rel = Ui.Text(e.TimeRelative, 11, color: "#5A6B7D");
        rel.HorizontalAlignment = HorizontalAlignment.Right;
        timeCol.Children.Add(time);
        timeCol.Children.Add(rel);
        ToolTipService.SetToolTip(timeCol, e.TimeFull);

        // axis
        var axis = new Grid { Width = 30 };
        // The negative bottom margin lets the line extend 4 pixels past the row so consecutive
        // rows join up; the last row of a day gets no overhang.
        axis.Children.Add(new Rectangle
        {
            Width = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, last ? 0 : -4),
            Fill = Ui.B("#E2E8F0"),
        });
        axis.Children.Add(new Ellipse
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 0, 0),
            Fill = Ui.B(tone.Color),
            Stroke = Ui.B("#FFFFFF"),
            StrokeThickness = 3,
        });

        // kind pill, title, station and status
        var pill = new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(8, 2, 8, 3),
            Background = Ui.B(tone.Color),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.Text(tone == OkKind ? "NORMAL" : info.Badge, 10.5, FontWeights.Black, "#FFFFFF", characterSpacing: 60),
        };

        var title = Ui.Text(e.Title, 15.5, FontWeights.Bold, "#0C1929");
        title.VerticalAlignment = VerticalAlignment.Center;

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        head.Children.Add(pill);
        head.Children.Add(title);

        var where = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // Station and status are each added only when non-empty.
        if (e.Station != "")
        {
            var isDepo = !e.Station.StartsWith("Kuyu", StringComparison.OrdinalIgnoreCase)
                      && e.Station.Contains("depo", StringComparison.OrdinalIgnoreCase);
            where.Children.Add(new Image { Source = Ui.Img(isDepo ? "tank.png" : "pompa.png"), Width = 22, Height = 22 });
            where.Children.Add(Ui.Text(e.Station, 13, FontWeights.Bold, "#0C1929"));
        }
        if (e.Status != "")
        {
            where.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(9, 1, 9, 2),
                Background = Ui.B("#EEF2F6"),
                Margin = new Thickness(6, 0, 0, 0),
                Child = Ui.Text(e.Status, 11.5, FontWeights.SemiBold, "#5A6B7D"),
            });
        }

        var inner = new Grid { ColumnSpacing = 12 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.Children.Add(head);
        Grid.SetColumn(where, 1);
        inner.Children.Add(where);

        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(inner);
        // The message is shown only when present and different from the title, so title-only
        // events are not repeated.
        if (e.Message != "" && e.Message != e.Title)
        {
            var msg = Ui.Text(e.Message, 13.5, color: "#475569");
            msg.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(msg);
        }

        var card = new Border
        {
            Child = body,
            Padding = new Thickness(14, 10, 14, 11),
            CornerRadius = new CornerRadius(13),
            Background = Ui.Gradient(0, 0, 1, 0, (0, tone.Soft), (0.6, "#FFFFFF")),
            BorderBrush = Ui.B(tone.Border),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 3, 0, 5),
        };

        // Outer: time column | axis | card
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(timeCol);
        Grid.SetColumn(axis, 1);
        grid.Children.Add(axis);
        Grid.SetColumn(card, 2);
        grid.Children.Add(card);

        // Events that map to no well or tank are returned as the plain grid, with no tap action or
        // tooltip.
        if (SlotOf(e) is not { } slot)
            return grid;

        var row = Ui.Clickable(grid);
        ToolTipService.SetToolTip(row, "Cihaz detayını aç");
        // The slot is resolved through App.Hub.RefFor and handed to the main window; nothing
        // happens if App.MainWin is null.
        row.Tapped += (_, _) => App.MainWin?.OpenDevice(App.Hub.RefFor(slot));
        return row;
    }

    /// <summary>
    /// Returns a well's index in Kuyular, -1 for the tank (Depo), or null when there is no system
    /// data or no match. A case-insensitive name match is tried before the device id, so a Station
    /// naming a well selects that well even if DeviceId belongs to another. DeviceId counts only
    /// when it is positive.
    /// </summary>
    private static int? SlotOf(EventItem e)
    {
        var s = App.Hub.Sistem;
        if (s == null) return null;

        for (var i = 0; i < s.Kuyular.Count; i++)
        {
            var kuyu = s.Kuyular[i];
            if (e.Station != "" && string.Equals(kuyu.Ad, e.Station, StringComparison.OrdinalIgnoreCase)) return i;
        }
        if (e.Station != "" && string.Equals(s.Depo.Ad, e.Station, StringComparison.OrdinalIgnoreCase)) return -1;

        for (var i = 0; i < s.Kuyular.Count; i++)
        {
            if (e.DeviceId > 0 && s.Kuyular[i].DeviceId == e.DeviceId) return i;
        }
        // && binds tighter than ||, so this returns -1 when a positive DeviceId equals the tank's,
        // or when the tank name equals the station.
        if (e.DeviceId > 0 && s.Depo.DeviceId == e.DeviceId || e.Station != "" && string.Equals(s.Depo.Ad, e.Station, StringComparison.OrdinalIgnoreCase)) return -1;
        return null;
    }
}
