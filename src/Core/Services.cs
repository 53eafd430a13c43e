/*
 * Supplies shared services for the core: a size-capped application log that swallows its own
 * errors, and tr-TR formatting of numbers, volumes and durations that shows a dash for missing
 * values. It also holds static user settings kept in a JSON file, with the session token stored
 * separately in a DPAPI-protected file. Load fills the static properties from disk and Save writes
 * them back; a --demo argument switches the mode only for the running process.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

// ---------------------------------------------------------------
// Günlük
// ---------------------------------------------------------------
public static class Log
{
    private static readonly object Gate = new();
    public static string FilePath => Path.Combine(AppInfo.DataFolder, "application.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppInfo.DataFolder);
                var fi = new FileInfo(FilePath);
                // Past 2,000,000 bytes the log is moved to a .old file, replacing any earlier one,
                // so at most two files exist.
                if (fi.Exists && fi.Length > 2_000_000) File.Move(FilePath, FilePath + ".old", true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch { /* günlük hiçbir koşulda uygulamayı düşürmesin */ }
    }
}

// ---------------------------------------------------------------
// Sayı / süre biçimlendirme (tr-TR):
//   çalışma süresi saat ve dakika olarak ("1 sa 0 dk", "5 dk")
// ---------------------------------------------------------------
public static class Fmt
{
    public static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Missing, NaN or infinite values give a dash; otherwise the value is grouped with tr-TR
    /// separators, e.g. 1234.5 with one decimal gives 1.234,5.
    /// </summary>
    public static string N(double? v, int dec) =>
        v is null || double.IsNaN(v.Value) || double.IsInfinity(v.Value) ? "—" : v.Value.ToString("N" + dec, TR);

    public static string Unit(double? v, int dec, string unit) => v is null ? "—" : N(v, dec) + " " + unit;

    /// <summary>10.000 L altındaki değerler litre (ondalıksız), üstündekiler m³ (1 ondalık).</summary>
    public static string Litre(double? v) =>
        v is null || double.IsNaN(v.Value) ? "—" :
        v.Value < 10000 ? N(v.Value, 0) + " L" : N(v.Value / 1000, 1) + " m³";

    /// <summary>
    /// Negative seconds give a dash, and leftover seconds are dropped, e.g. 3725 gives 1 sa 2 dk
    /// and 59 gives 0 dk.
    /// </summary>
    public static string Sure(int? sec)
    {
        if (sec is null || sec < 0) return "—";
        int sa = sec.Value / 3600, dk = sec.Value % 3600 / 60;
        if (sa > 0) return $"{sa} sa {dk} dk";
        return $"{dk} dk";
    }

    /// <summary>
    /// Uses Turkish casing, so i becomes the dotted capital İ; null gives an empty string.
    /// </summary>
    public static string Upper(string s) => (s ?? "").ToUpper(TR);
}

// ---------------------------------------------------------------
// Ayarlar (settings.json) + oturum (DPAPI şifreli)
// ---------------------------------------------------------------
public static class AppSettings
{
    public const string DefaultServer = "https://scada.example/yeni-tasarim/";

    /// <summary>
    /// Keeps the mode read from disk while --demo forces demo, so Save writes the stored choice
    /// back instead of demo.
    /// </summary>
    private static string? savedMode;

    public static string Mode { get; set; } = "canli";
    public static string ServerUrl { get; set; } = DefaultServer;
    public static string Username { get; set; } = "";
    public static bool Remember { get; set; } = true;
    public static int PollSeconds { get; set; } = 5;
    public static bool StartFullScreen { get; set; }

    /// <summary>Bellekteki oturum jetonu. Kalıcı hâli DPAPI ile şifreli olarak oturum.bin'dedir.</summary>
    public static string? Token { get; set; }

    private static string SettingsFile => Path.Combine(AppInfo.DataFolder, "settings.json");
    private static string TokenFile => Path.Combine(AppInfo.DataFolder, "oturum.bin");

    public static void Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(SettingsFile));
                if (dto is not null)
                {
                    // Any stored mode other than canli becomes demo.
                    Mode = dto.Mode == "canli" ? "canli" : "demo";
                    ServerUrl = NormalizeUrl(dto.ServerUrl);
                    Username = dto.Username ?? "";
                    Remember = dto.Remember;
                    // The poll interval is kept between 3 and 60 seconds, e.g. a stored 1 loads as
                    // 3.
                    PollSeconds = Math.Clamp(dto.PollSeconds, 3, 60);
                    StartFullScreen = dto.StartFullScreen;
                }
            }
            if (Environment.GetCommandLineArgs().Contains("--demo"))
            {
                savedMode = Mode;
                Mode = "demo"; // önizleme demoda açılır, kayıt değişmez
            }

            // The token is read only when Remember is on; a null result from Dpapi.Unprotect
            // leaves Token null.
            if (Remember && File.Exists(TokenFile))
            {
                byte[]? clear = Dpapi.Unprotect(File.ReadAllBytes(TokenFile));
                Token = clear is null ? null : Encoding.UTF8.GetString(clear);
            }
        }
        catch (Exception ex)
        {
            Log.Write("Ayarlar okunamadı: " + ex.Message);
        }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppInfo.DataFolder);
            var dto = new Dto
            {
                Mode = savedMode ?? Mode,
                ServerUrl = ServerUrl,
                Username = Username,
                Remember = Remember,
                PollSeconds = PollSeconds,
                StartFullScreen = StartFullScreen,
            };
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));

            // The token file is written only when Remember is on and a token exists. Otherwise any
            // saved file is deleted, so turning Remember off removes the stored session on the
            // next save.
            if (Remember && !string.IsNullOrEmpty(Token))
            {
                byte[]? blob = Dpapi.Protect(Encoding.UTF8.GetBytes(Token));
                if (blob is not null) File.WriteAllBytes(TokenFile, blob);
            }
            else if (File.Exists(TokenFile))
            {
                File.Delete(TokenFile);
            }
        }
        catch (Exception ex)
        {
            Log.Write("Ayarlar kaydedilemedi: " + ex.Message);
        }
    }

    public static string NormalizeUrl(string? url)
    {
        string u = (url ?? "").Trim();
        if (u == "") return DefaultServer;
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            u = "https://" + u;
        if (!u.EndsWith('/')) u += "/";
        return u;
    }

    /// <summary>
    /// Shape of settings.json; these defaults apply to properties missing from the file.
    /// </summary>
    private sealed class Dto
    {
        public string Mode { get; set; } = "canli";
        public string ServerUrl { get; set; } = DefaultServer;
        public string Username { get; set; } = "";
        public bool Remember { get; set; } = true;
        public int PollSeconds { get; set; } = 5;
        public bool StartFullScreen { get; set; }
    }
}
