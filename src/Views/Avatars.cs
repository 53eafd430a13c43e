/*
 * Builds round avatars by stacking an initials badge, a hidden photo ellipse and a white ring in
 * one Grid. The photo is fetched in the background, cached per user and version, and shown by
 * filling the ellipse and raising its opacity. A second path lets the user pick an image file,
 * which is scaled, centre-cropped to 320×320, re-encoded as JPEG and returned as base64 for
 * preview and upload. PreviewAsync builds on View and expects the photo ellipse to be its second
 * child. Fetch, upload and delete all use the same endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Microsoft.UI.Content;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using Obdavel.Scada.Core;
using static Obdavel.Scada.Core.Fmt;

namespace Obdavel.Scada.Views;

/// <summary>Kullanıcı fotoğrafı — api/mobile/avatar.php GET (kimlik → görüntü baytları) ve POST (fotoğrafı kaydet / sil).</summary>
public static class Avatars
{
    const string Endpoint = "api/mobile/avatar.php";

    // Baş harf rozetinin gradyan renk çiftleri
    static readonly (string A, string B)[] palette =
    [
        ("#22D3EE","#2563EB"), ("#34D399","#0D9488"), ("#A78BFA","#6D28D9"),
        ("#FB923C","#E11D48"), ("#38BDF8","#0369A1"), ("#FBBF24","#D97706")];

    public static string Initials(string name)
    {
        var p = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (p.Length == 0) return "?";
        // With two or more words it takes the first letters of the first and last words, so "Ada
        // Byron Lovelace" gives "AL". One word gives its first letter, and a blank or all-space
        // name gives "?".
        return Upper(p.Length == 1 ? p[0][..1] : p[0][..1] + p[^1][..1]);
    }

    /// <summary>Yuvarlak avatar: baş harfler + (varsa) sunucudaki fotoğraf — arka planda yüklenir.</summary>
    public static Grid View(int userId, int ver, string name, double size)
    {
        // The pair comes from the sum of the character codes modulo the palette size, so a name
        // always gets the same colours. For example, "Ab" is 65+98=163, and 163 % 6 = 1 picks the
        // second pair.
        var c = palette[name.Sum(ch => (int)ch) % palette.Length];
        var initials = new Border
        {
            Width = size, Height = size, CornerRadius = new(size / 2),
            Background = Ui.Gradient(0, 0, 1, 1, (0, c.A), (1, c.B)),
            Child = new TextBlock { Text = Initials(name), FontSize = size * 0.38, FontWeight = FontWeights.Bold,
                                    Foreground = Ui.B("#FFFFFF"),
                                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        // Starts fully transparent so the initials show until LoadInto fills it and sets Opacity
        // to 1.
        var photo = new Ellipse { Width = size, Height = size, Opacity = 0 };
        var ring = new Ellipse { Width = size, Height = size, Stroke = Ui.B("#FFFFFF"), StrokeThickness = System.Math.Max(1.5, size / 28) };
        var g = new Grid { Width = size, Height = size };
        // Later children draw on top, so the order is initials, then photo, then ring.
        // PreviewAsync reads the photo back as Children[1].
        g.Children.Add(initials); g.Children.Add(photo); g.Children.Add(ring);

        // Demo veritabanında avatar yok — bağlantı araması atlanıyor (baş harfler kalır)
        if (ver > 0 && userId > 0 && !App.Hub.IsDemoMode) _ = LoadInto(photo, userId, ver);
        return g;
    }

    /// <summary>
    /// Started without awaiting. Fetch catches its own errors and returns null, in which case the
    /// ellipse stays empty and the initials remain visible.
    /// </summary>
    static async Task LoadInto(Ellipse target, int userId, int ver)
    {
        var img = await Get(userId, ver);
        if (img != null) { target.Fill = new ImageBrush { ImageSource = img, Stretch = Stretch.UniformToFill }; target.Opacity = 1; }
    }

    /// <summary>
    /// Stores tasks rather than bitmaps, so callers asking for the same key share one download. A
    /// new ver value creates a new key and so a new fetch. Nothing removes entries, so a null result
    /// also stays cached for its key.
    /// </summary>
    static readonly Dictionary<string, Task<BitmapImage?>> cache = [];

    static Task<BitmapImage?> Get(int userId, int ver)
    {
        var key = $"{userId}:{ver}";
        // The check and the insert happen under one lock so two callers cannot both start a Fetch
        // for the same key.
        lock (cache) { if (!cache.TryGetValue(key, out var t)) { t = Fetch(userId); cache[key] = t; } return t; }
    }

    /// <summary>
    /// Only the id goes to the server; ver affects the cache key alone.
    /// </summary>
    static async Task<BitmapImage?> Fetch(int userId)
    {
        try
        {
            var bytes = await App.Hub.Api.GetBytesAsync($"{Endpoint}?id={userId}");
            using var ms = new InMemoryRandomAccessStream();
            await ms.WriteAsync(bytes.AsBuffer());
            // Writing leaves the position at the end, so the stream is rewound before decoding.
            ms.Seek(0);
            // Decodes at 160 px wide to keep memory use low. The height follows the aspect ratio.
            var img = new BitmapImage { DecodePixelWidth = 160 };   // RAM tasarrufu
            await img.SetSourceAsync(ms);
            return img;
        }
        catch (System.Exception e) { Log.Write($"Fotoğraf alınamadı ({userId}): {e.Message}"); return null; }
    }

    /// <summary>Fotoğraf seç → ortadan kare kesip 320×320 JPEG'e dönüştür → base64.</summary>
    public static async Task<string?> PickAsBase64()
    {
        if (App.MainWin == null) return null;
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary, ViewMode = PickerViewMode.Thumbnail };
        foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp" }) picker.FileTypeFilter.Add(ext);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWin));

        var file = await picker.PickSingleFileAsync();
        if (file == null) return null;

        using var source = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(source);

        // Ortadan kare kes + 320×320'e ölçekle
        var w = decoder.OrientedPixelWidth; var h = decoder.OrientedPixelHeight;
        // The shorter side is scaled to 320. For 1200×800 the scale is 0.4, giving 480×320 and
        // bounds at X=80, Y=0. Math.Max keeps rounding from going below 320.
        var scale = 320.0 / Math.Min(w, h);
        var sw = (uint)Math.Max(320, Math.Round(w * scale)); var sh = (uint)Math.Max(320, Math.Round(h * scale));
        var transform = new BitmapTransform { ScaledWidth = sw, ScaledHeight = sh, InterpolationMode = BitmapInterpolationMode.Fant,
                                              Bounds = new BitmapBounds { X = (sw - 320) / 2, Y = (sh - 320) / 2, Width = 320, Height = 320 } };
        // RespectExifOrientation matches the Oriented width and height used for the crop maths.
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);

        using var outStream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outStream);
        // The 320×320 size must match the Bounds of the transform, or the pixel buffer length
        // would not fit.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, 320, 320, 96, 96, pixels.DetachPixelData());
        await encoder.FlushAsync();

        var bytes = new byte[outStream.Size];
        outStream.Seek(0);
        using var reader = new DataReader(outStream.GetInputStreamAt(0));
        // Loads the whole encoded JPEG so ReadBytes can fill the array sized to the stream.
        await reader.LoadAsync((uint)outStream.Size);
        reader.ReadBytes(bytes);
        return System.Convert.ToBase64String(bytes);
    }

    /// <summary>Seçilen fotoğrafın base64 verisinden avatar önizlemesi.</summary>
    public static async Task<Grid> PreviewAsync(string base64, string name, double size)
    {
        // Passing zero ids means View starts no fetch, so the photo ellipse stays empty until
        // filled below.
        var g = View(0, 0, name, size);   // rozet + boş daire
        var bytes = System.Convert.FromBase64String(base64);
        using var ms = new InMemoryRandomAccessStream();
        await ms.WriteAsync(bytes.AsBuffer());
        ms.Seek(0);
        var img = new BitmapImage();
        await img.SetSourceAsync(ms);
        if (g.Children[1] is Ellipse photo) { photo.Fill = new ImageBrush { ImageSource = img, Stretch = Stretch.UniformToFill }; photo.Opacity = 1; }
        return g;
    }

    /// <summary>
    /// Returns the "avatar" value from the POST response, or 0 when none is found.
    /// </summary>
    public static async Task<int> UploadAsync(int userId, string base64)
        => J.Int(await App.Hub.Api.PostAsync(Endpoint, new { id = userId, data = base64 }), "avatar") ?? 0;

    /// <summary>
    /// Uses the same endpoint as the upload but sends action "delete" instead of image data.
    /// </summary>
    public static async Task DeleteAsync(int userId)
        => await App.Hub.Api.PostAsync(Endpoint, new { id = userId, action = "delete" });
}
