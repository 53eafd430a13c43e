/*
 * Static helpers build WinUI input and layout controls with one shared look, and screens read
 * values back through paired readers: Num with Val, Select with SelValue, and Txt or Time checked
 * by IsTime. SectionCard stacks a header, an empty body, a hidden status bar and an action row
 * inside one card. It returns them through a Section, so a screen fills Body, hooks Save.Click and
 * reports results with Show. Row places fields in an equal-width grid, and LiveRequired builds a
 * card whose button asks the main window to open the sign-in page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Globalization.NumberFormatting;
using Obdavel.Scada.Core;

namespace Obdavel.Scada.Views;

// =====================================================================
// Paylaşılan form parçaları: yuvarlak inputlar, kart içi bölümler,
// durum şeridi, küçük etiketler.
// =====================================================================
public static class Forms
{
    /// <summary>Alan = üstte minik etiket + kontrol + (isteğe) ipucu.</summary>
    public static StackPanel Field(string label, FrameworkElement input, string? hint = null)
    {
        var p = new StackPanel { Spacing = 5, MinWidth = 160 };
        p.Children.Add(Ui.Text(Fmt.Upper(label), 11.5, FontWeights.Bold, "#5A6B7D", 50));
        p.Children.Add(input);
        // A hint is added only when it is non-empty, and it wraps instead of trimming so that long
        // hints flow onto several lines.
        if (!string.IsNullOrEmpty(hint))
        {
            var h = Ui.Text(hint, 12, color: "#5A6B7D");
            h.TextWrapping = TextWrapping.Wrap; h.TextTrimming = TextTrimming.None;
            p.Children.Add(h);
        }
        return p;
    }

    public static NumberBox Num(double? value, double min, double max, double step = 1, int decimals = 0, double width = 190)
    {
        // A null value becomes NaN, which the NumberBox shows as an empty field, and Val turns NaN
        // back into null, so an empty value survives a round trip; LargeChange is ten steps.
        var nb = new NumberBox
        {
            Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 10,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = width,
            CornerRadius = new CornerRadius(10.0), HorizontalAlignment = HorizontalAlignment.Left,
            Value = value ?? double.NaN,
        };
        // The formatter shows exactly `decimals` fraction digits with no group separators, and the
        // rounder snaps to one unit of the last digit: decimals 2 gives an increment of 0.01, so
        // 3.14159 shows as 3.14, while decimals 0 gives an increment of 1.
        nb.NumberFormatter = new DecimalFormatter
        {
            FractionDigits = decimals, IsGrouped = false,
            NumberRounder = new IncrementNumberRounder { Increment = decimals == 0 ? 1 : Math.Pow(10, -decimals) },
        };
        return nb;
    }

    /// <summary>
    /// A cleared or never-filled box holds NaN, which is reported as null rather than as a number.
    /// </summary>
    public static double? Val(NumberBox nb) => double.IsNaN(nb.Value) ? null : nb.Value;

    public static TextBox Txt(string value, double width = 280, string? placeholder = null, bool mono = false)
    {
        var t = new TextBox { Text = value, Width = width, CornerRadius = new CornerRadius(10.0),
            PlaceholderText = placeholder ?? "", HorizontalAlignment = HorizontalAlignment.Left };
        if (mono) t.FontFamily = Ui.Mono;
        return t;
    }

    /// <summary>HH:mm düzenli metin kutusu.</summary>
    public static TextBox Time(string hhmm) => Txt(hhmm, 110, "06:00", true);

    /// <summary>
    /// Only a colon separator is accepted, with one or two hour digits and two minute digits after
    /// trimming, so " 6:00" and "06:00" pass while "6.00" fails; the one-day check keeps the result
    /// inside a single day.
    /// </summary>
    public static bool IsTime(string s) =>
        TimeSpan.TryParseExact(s.Trim(), new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out var t) && t < TimeSpan.FromDays(1);

    public static ToggleSwitch Toggle(bool on, string onText = "Açık", string offText = "Kapalı")
        => new() { IsOn = on, OnContent = onText, OffContent = offText, MinWidth = 120 };

    /// <summary>items: (value,label) çiftleri.</summary>
    public static ComboBox Select(IEnumerable<(string Value, string Label)> items, string selected, double width = 240)
    {
        var cb = new ComboBox { Width = width, CornerRadius = new CornerRadius(10.0) };
        // The Tag carries the value and the Content carries the label; when several items share
        // the selected value, the last one wins because SelectedItem is reassigned.
        foreach (var (v, l) in items)
        {
            var ci = new ComboBoxItem { Content = l, Tag = v };
            cb.Items.Add(ci);
            if (v == selected) cb.SelectedItem = ci;
        }
        // If nothing matches, the first item is selected; an empty list stays unselected, and
        // SelValue then returns "".
        if (cb.SelectedItem == null && cb.Items.Count > 0) cb.SelectedIndex = 0;
        return cb;
    }

    /// <summary>
    /// This returns "" when nothing is selected or when the Tag is not a string.
    /// </summary>
    public static string SelValue(ComboBox cb) => (cb.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>Çok sütunlu ızgara: alanları soldan sağa/yukarıdan aşağı dizer.</summary>
    public static Grid Row(int cols, params UIElement[] items)
    {
        var g = new Grid { ColumnSpacing = 16, RowSpacing = 14 };
        for (int i = 0; i < cols; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The row count rounds up: 5 items in 2 columns give 3 rows, and the fifth item sits at
        // column 0, row 2.
        int rows = (int)Math.Ceiling(items.Length / (double)cols);
        for (int i = 0; i < rows; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < items.Length; i++)
        {
            // Items that are not a FrameworkElement are added without a row or column, so they
            // stay in the first cell.
            if (items[i] is FrameworkElement fe)
            {
                Grid.SetColumn(fe, i % cols); Grid.SetRow(fe, i / cols);
                fe.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            g.Children.Add(items[i]);
        }
        return g;
    }

    /// <summary>Bölüm kartı: başlık + açıklama + içerik + kendi durum şeridi + Kaydet butonu.</summary>
    public static Section SectionCard(string glyph, string title, string lead, string saveText = "Kaydet", bool withSave = true)
    {
        var s = new Section { Body = new StackPanel { Spacing = 16 } };
        var stack = new StackPanel { Spacing = 14 };
        var head = new StackPanel();
        head.Children.Add(Ui.SectionTitle(glyph, title));
        if (!string.IsNullOrEmpty(lead))
        {
            var l = Ui.Text(lead, 13, color: "#5A6B7D"); l.TextWrapping = TextWrapping.Wrap; l.TextTrimming = TextTrimming.None;
            // The negative top margin pulls the lead text up closer to the title.
            l.Margin = new Thickness(0, -6, 0, 0);
            head.Children.Add(l);
        }
        stack.Children.Add(head);
        stack.Children.Add(s.Body);
        // The bar starts hidden and appears only when Section.Show is called.
        s.Status = new InfoBar { IsOpen = false, IsClosable = true };
        stack.Children.Add(s.Status);
        s.Actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Save is always created, even when withSave is false, so callers can use s.Save without a
        // null check, but it is placed in Actions only when withSave is true.
        s.Save = Ui.ActionButton(saveText, "\uE74E", accent: true);
        if (withSave) s.Actions.Children.Add(s.Save);
        stack.Children.Add(s.Actions);
        s.Card = Ui.Card(stack, 20);
        return s;
    }

    /// <summary>
    /// Every field is set by SectionCard; a Section made any other way has null members despite the
    /// null! initialisers.
    /// </summary>
    public sealed class Section
    {
        public Border Card = null!;
        public StackPanel Body = null!;
        public Button Save = null!;
        public InfoBar Status = null!;
        public StackPanel Actions = null!;
        /// <summary>
        /// Each call overwrites the previous severity, title and message and reopens the bar, even
        /// after the user closed it.
        /// </summary>
        public void Show(InfoBarSeverity sev, string title, string msg)
        { Status.Severity = sev; Status.Title = title; Status.Message = msg; Status.IsOpen = true; }
    }

    /// <summary>Yuvarlak durum rozeti: ok / warn / danger / info / accent / dark / muted.</summary>
    public static Border Badge(string text, string tone)
    {
        // Tones are matched exactly and are case-sensitive, and "bad" is an alias for "danger";
        // "muted" and any unknown tone fall through to the default pair.
        var (bg, fg) = tone switch
        {
            "ok" => ("#ECFDF5", "#047857"),
            "warn" => ("#FFFBEB", "#B45309"),
            "danger" or "bad" => ("#FFF1F2", "#BE123C"),
            "info" => ("#ECFEFF", "#0E7490"),
            "accent" => ("#F5F3FF", "#6D28D9"),
            "dark" => ("#0C1929", "#FFFFFF"),
            _ => ("#F1F5F9", "#475569"),
        };
        return new Border
        {
            CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 2, 10, 3),
            Background = Ui.B(bg), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
            Child = Ui.Text(text, 12, FontWeights.Bold, fg),
        };
    }

    /// <summary>Çok satırlı metin kutusu.</summary>
    public static TextBox Multi(string value, double height = 120, string? placeholder = null)
    {
        var t = new TextBox { Text = value, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = height, CornerRadius = new CornerRadius(10.0) };
        t.PlaceholderText = placeholder ?? "";
        return t;
    }

    /// <summary>"Canlı sistem gerektirir" boş duruma çerçeve (guard).</summary>
    public static Border LiveRequired(string what)
    {
        var p = new StackPanel { Spacing = 10 };
        p.Children.Add(Ui.Icon("\uE72E", 28, "#0891B2"));
        p.Children.Add(Ui.Text(what + " canlı sistem gerektirir", 20, FontWeights.Bold, "#0C1929"));
        var body = Ui.Text("Bu bölüm sunucudaki kayıtlarla çalışır. Web panelindeki hesabınızla giriş yapın.", 13.5, color: "#5A6B7D");
        body.TextWrapping = TextWrapping.Wrap; body.TextTrimming = TextTrimming.None;
        p.Children.Add(body);
        var btn = Ui.ActionButton("Ayarlar ve giriş", "\uE713", accent: true);
        // This replaces whatever content ActionButton set, so the button shows only the text
        // "Giriş yap".
        btn.Content = "Giriş yap";
        // When App.MainWin is null the click does nothing; otherwise it navigates to the "giris"
        // route.
        btn.Click += (_, _) => App.MainWin?.Go("giris");
        p.Children.Add(btn);
        return Ui.Card(p, 24);
    }
}
