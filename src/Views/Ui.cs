/*
 * Shared look of every screen: brushes and colours from "#RRGGBB" / "#AARRGGBB" strings, asset images
 * cached per file name, text and Segoe MDL2 icons, white rounded cards with section titles, KPI
 * tiles, the connection pill, action / control buttons with their hover colours, hand-cursor panels
 * and a PNG snapshot of a window's root for the --goruntu arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.UI;
using Obdavel.Scada.Core;

namespace Obdavel.Scada.Views;

// =====================================================================
// Ortak görünüm: renkler, yazılar, kartlar, butonlar.
// =====================================================================
public static class Ui
{
    /// <summary>
    /// This fixed-width family is shared by all callers. Consolas is listed after the comma as the
    /// fallback.
    /// </summary>
    public static FontFamily Mono { get; } = new("Cascadia Mono, Consolas");

    /// <summary>
    /// This is Img's cache, keyed by file name. Entries are never removed, so each asset is built
    /// at most once per run.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> images = new();

    /// <summary>"#RRGGBB" (opak) ya da "#AARRGGBB".</summary>
    public static Color C(string hex)
    {
        // The string is accepted with or without a leading '#'.
        var h = hex.TrimStart('#');
        // Convert.ToUInt32 with base 16 throws FormatException on non-hex characters.
        uint v = Convert.ToUInt32(h, 16);
        // Six digits carry no alpha, so full opacity is ORed into the top byte: "#0891B2" becomes
        // 0xFF0891B2. Eight digits keep their own alpha byte.
        if (h.Length == 6) v |= 0xFF000000;
        // The shifts take bytes from the top down (alpha, red, green, blue), and each byte cast
        // drops the higher bits.
        return ColorHelper.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>
    /// Opacity is set on the brush, not the colour. B(color, 0.12) therefore gives a faint tint of
    /// the same colour, as Kpi uses for its icon box.
    /// </summary>
    public static Brush B(string hex, double opacity = 1) => new SolidColorBrush(C(hex)) { Opacity = opacity };

    /// <summary>Assets klasöründeki resim; dosya adı başına bir kez yüklenir (açılış ekranı önceden yükler).</summary>
    public static ImageSource Img(string file) =>
        images.TryGetValue(file, out var img) ? img : images[file] = new BitmapImage(new Uri(AppInfo.AssetPath(file)));

    /// <summary>
    /// The points are in the brush's relative 0 to 1 space, so (0,0) to (1,1) runs corner to
    /// corner, as in Hero.
    /// </summary>
    public static LinearGradientBrush Gradient(double x1, double y1, double x2, double y2, params (double Offset, string Color)[] stops)
    {
        var g = new LinearGradientBrush { StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2) };
        // Stops are added in the given order, and each colour goes through C.
        foreach (var (offset, color) in stops) g.GradientStops.Add(new GradientStop { Offset = offset, Color = C(color) });
        return g;
    }

    /// <summary>Tek satır yazı, taşarsa "…" ile kesilir; weight / color null ise miras kalır.</summary>
    public static TextBlock Text(string text, double size, Windows.UI.Text.FontWeight? weight = null, string? color = null, int characterSpacing = 0)
    {
        // Trimming is on by default. Callers that need wrapping, such as Hero, turn it off
        // themselves.
        var t = new TextBlock { Text = text, FontSize = size, CharacterSpacing = characterSpacing, TextTrimming = TextTrimming.CharacterEllipsis };
        // Weight and colour are set only when given, so the element otherwise inherits them from
        // its parent.
        if (weight is { } w) t.FontWeight = w;
        if (color != null) t.Foreground = B(color);
        return t;
    }

    public static FontIcon Icon(string glyph, double size = 16, string? color = null)
    {
        // The glyph is a code point in the Segoe MDL2 Assets font and is used as passed in.
        var i = new FontIcon { Glyph = glyph, FontSize = size, FontFamily = new FontFamily("Segoe MDL2 Assets") };
        if (color != null) i.Foreground = B(color);
        return i;
    }

    /// <summary>
    /// This is the white rounded card used for tiles and sections; padding defaults to 16 on every
    /// side.
    /// </summary>
    public static Border Card(UIElement child, double padding = 16) => new()
    {
        Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(16),
        Background = B("#FFFFFF"), BorderBrush = B("#E3EDF5"), BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// This is a card heading: an icon, then a bold title, with a 10 px gap beneath.
    /// </summary>
    public static UIElement SectionTitle(string glyph, string title) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10),
        Children = { Icon(glyph, 16, "#0891B2"), Text(title, 16, FontWeights.Bold, "#0C1929") },
    };

    /// <summary>Damga stili küçük etiket (metin çağıranda büyük harfe çevrilir).</summary>
    public static UIElement Label(string text) => Text(text, 11, FontWeights.Bold, "#5A6B7D", 60);

    /// <summary>Sayfa başlığı: renkli simge kutusu, başlık + açıklama, sağda butonlar.</summary>
    public static UIElement Hero(string glyph, string title, string subtitle, params UIElement[] actions)
    {
        // The subtitle must wrap, so the ellipsis trimming that Text sets is undone below.
        var sub = Text(subtitle, 13, color: "#5A6B7D");
        sub.TextWrapping = TextWrapping.Wrap;
        sub.TextTrimming = TextTrimming.None;
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { Text(title, 22, FontWeights.Bold, "#0C1929"), sub } };
        var acts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        foreach (var a in actions) acts.Children.Add(a);
        // There are three columns: the fixed icon box, the texts taking the remaining width, and
        // the actions at their natural width on the right.
        var g = new Grid { ColumnSpacing = 14, Margin = new Thickness(0, 0, 0, 4) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon box stays in column 0, the default, so it needs no SetColumn.
        g.Children.Add(new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Top,
            Background = Gradient(0, 0, 1, 1, (0, "#22D3EE"), (1, "#2563EB")), Child = Icon(glyph, 20, "#FFFFFF"),
        });
        Grid.SetColumn(texts, 1);
        g.Children.Add(texts);
        Grid.SetColumn(acts, 2);
        g.Children.Add(acts);
        return g;
    }

    /// <summary>
    /// Özet kutusu: Card.Child bir Grid — 1. çocuk simge kutusu (Child = FontIcon), 2. çocuk
    /// StackPanel { başlık, Value, Note }. DurumPage.Tone bu yapıyı yeniden boyar.
    /// </summary>
    public static (Border Card, TextBlock Value, TextBlock Note, Border Icon) Kpi(string label, string glyph, string color)
    {
        // The icon box background is the tile colour at 12% opacity, and the glyph uses the full
        // colour.
        var icon = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Center,
            Background = B(color, 0.12), Child = Icon(glyph, 20, color),
        };
        // The value shows a dash until the caller writes a reading.
        var value = Text("—", 24, FontWeights.Bold, "#0C1929");
        var note = Text("", 12, null, "#5A6B7D");
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1, Children = { Text(label, 12.5, FontWeights.SemiBold, "#5A6B7D"), value, note } };
        var g = new Grid { ColumnSpacing = 13 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(icon);
        Grid.SetColumn(col, 1);
        g.Children.Add(col);
        // The parts are returned so callers can update value, note and icon later without walking
        // the tree.
        return (Card(g, 14), value, note, icon);
    }

    /// <summary>Bağlantı hapı: nokta + yazı; rengi PillTone verir.</summary>
    public static (Border Pill, Ellipse Dot, TextBlock Text) Pill(string text)
    {
        // The dot has no fill of its own; PillTone always sets it.
        var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        var txt = Text(text, 11, FontWeights.Bold, null, 60);
        txt.VerticalAlignment = VerticalAlignment.Center;
        var pill = new Border
        {
            CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 4, 12, 4), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { dot, txt } },
        };
        // Every new pill starts in the amber tone until its owner calls PillTone again.
        PillTone(pill, dot, txt, "warn", text);
        return (pill, dot, txt);
    }

    /// <summary>Ton: "ok" yeşil, "bad" kırmızı, diğerleri ("warn") amber.</summary>
    public static void PillTone(Border pill, Ellipse dot, TextBlock text, string tone, string label)
    {
        // Any tone other than "ok" or "bad", including "", falls to the amber set.
        var (bg, bd, dc, fg) = tone switch
        {
            "ok" => ("#F0FDF4", "#86EFAC", "#059669", "#047857"),
            "bad" => ("#FEF2F2", "#FCA5A5", "#DC2626", "#B91C1C"),
            _ => ("#FFFBEB", "#FCD34D", "#D97706", "#B45309"),
        };
        pill.Background = B(bg);
        pill.BorderBrush = B(bd);
        dot.Fill = B(dc);
        text.Foreground = B(fg);
        // The label is replaced on each call, so text and tone always change together.
        text.Text = label;
    }

    /// <summary>Simge + yazılı buton; accent dolu camgöbeği, değilse beyaz çerçeveli. Boş glyph simgesiz.</summary>
    public static Button ActionButton(string text, string glyph, bool accent = false)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // An empty glyph leaves the button text-only; CtlButton passes "" when it gets no glyph.
        if (glyph != "") content.Children.Add(Icon(glyph, 14));
        content.Children.Add(Text(text, 13.5, FontWeights.SemiBold));
        var b = new Button
        {
            Content = content, Height = 38, Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
        };
        // Paint sets the hover and pressed colours along with the normal ones.
        if (accent) Paint(b, "#0891B2", "#FFFFFF", "#0891B2", "#0E7490", "#FFFFFF");
        else Paint(b, "#FFFFFF", "#0C1929", "#DBE7F1", "#EEF4F8", "#0C1929");
        return b;
    }

    /// <summary>Kontrol kartındaki segment / komut butonu: hücresini doldurur, seçili görünümü SetActive verir.</summary>
    public static Button CtlButton(string text, string? glyph = null)
    {
        var b = ActionButton(text, glyph ?? "");
        // Stretch lets the button fill its grid cell.
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        return b;
    }

    /// <summary>Seçili görünüm: "seg" açık camgöbeği, "ac" yeşil, "kapat" kırmızı, "reset" amber; kapalıyken beyaz.</summary>
    public static void SetActive(Button b, bool on, string kind)
    {
        // When off, kind is ignored and the white look is used. An unknown kind that is on falls
        // to the light cyan look.
        var (bg, fg, bd) = !on ? ("#FFFFFF", "#0C1929", "#DBE7F1") : kind switch
        {
            "ac" => ("#059669", "#FFFFFF", "#059669"),
            "kapat" => ("#DC2626", "#FFFFFF", "#DC2626"),
            "reset" => ("#D97706", "#FFFFFF", "#D97706"),
            _ => ("#ECFEFF", "#0E7490", "#0891B2"),
        };
        // SetLook changes only the normal colours; the hover and pressed colours set by Paint stay
        // in place.
        SetLook(b, bg, fg, bd);
    }

    /// <summary>Tam renk takımı (oluştururken bir kez): normal renkler + üzerine gelince / basınca renkleri.</summary>
    public static void Paint(Button b, string background, string foreground, string border, string hoverBg, string hoverFg)
    {
        SetLook(b, background, foreground, border);
        // PointerOver and Pressed share the same colours, and the border keeps its normal brush in
        // both states.
        foreach (var state in new[] { "PointerOver", "Pressed" })
        {
            // These are button-level resources under the default template's keys, so they override
            // the theme only for this button.
            b.Resources["ButtonBackground" + state] = B(hoverBg);
            b.Resources["ButtonForeground" + state] = B(hoverFg);
            b.Resources["ButtonBorderBrush" + state] = B(border);
        }
    }

    public static void SetLook(Button b, string background, string foreground, string border)
    {
        b.Background = B(background);
        b.Foreground = B(foreground);
        b.BorderBrush = B(border);
    }

    /// <summary>İçeriği el imleçli, tüm alanı dokunulabilir bir Grid'e sarar.</summary>
    public static HandGrid Clickable(FrameworkElement content) => new() { Background = B("#00000000"), Children = { content } };

    /// <summary>Öğeyi ekrandaki boyutuyla PNG dosyasına yazar (--goruntu= / --goruntu-acilis=).</summary>
    public static async Task SaveSnapshotAsync(UIElement root, string path)
    {
        // No size is passed, so the element is rendered at its current on-screen size.
        var rtb = new RenderTargetBitmap();
        await rtb.RenderAsync(root);
        // The buffer holds BGRA8 premultiplied pixels, which is the format given to the encoder
        // below.
        var pixels = (await rtb.GetPixelsAsync()).ToArray();
        // File.Create replaces any existing file at path. The stream is disposed when the method
        // ends, after FlushAsync.
        using var file = File.Create(path);
        var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, file.AsRandomAccessStream());
        // The image is written at 96 DPI both ways, using the bitmap's own pixel width and height.
        enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, pixels);
        await enc.FlushAsync();
    }

    /// <summary>
    /// ProtectedCursor is protected, so a subclass is needed to show the hand cursor over the grid.
    /// </summary>
    public sealed class HandGrid : Grid
    {
        public HandGrid() => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }

    /// <summary>
    /// The same subclass approach gives a canvas with the hand cursor.
    /// </summary>
    public sealed class HandCanvas : Canvas
    {
        public HandCanvas() => ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }
}
