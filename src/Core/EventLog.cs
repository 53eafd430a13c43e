/*
 * Turns each polling round's device snapshot into change events and stores them in a log file with
 * one JSON object per line. Observe builds the current key-to-value map for every defined,
 * non-demo well and the reservoir. It compares that map with the previous round's map, which is
 * held in memory and mirrored to a state file, and adds one entry per change. When there is no
 * saved state, the first round instead records only conditions that are already abnormal. Append
 * trims the log after each write, and Read returns the newest entries first with absolute and
 * relative times.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

/// <summary>
/// Olay Kaydı: kuyu ve depo cihazlarının bağlantı, elektrik, kapı, acil stop, arıza,
/// pompa ve klor durumlarındaki değişimleri istasyon adıyla birlikte dosyaya yazar.
/// Son görülen durum ayrı bir dosyada tutulur; değişim olduğunda olay satırı eklenir.
/// </summary>
public static class EventLog
{
    /// <summary>
    /// Observe, Read and Clear all take this lock, so the state map and both files are never used
    /// by two threads at once through this class.
    /// </summary>
    private static readonly object gate = new();

    /// <summary>En fazla bu kadar satır tutulur.</summary>
    private const int MaxLines = 5000;

    private static string LogFile => Path.Combine(AppInfo.DataFolder, "olay-kaydi.jsonl");
    private static string StateFile => Path.Combine(AppInfo.DataFolder, "olay-durum.json");

    // Son görülen durum (anahtar → değer), durum dosyasıyla eşlenir.
    private static Dictionary<string, string>? last;

    // ---------------------------------------------------------------
    // Olay algılama
    // ---------------------------------------------------------------

    /// <summary>
    /// Her sorgu turunda tanımlı ve demo olmayan cihazların durumunu önceki turla karşılaştırır,
    /// değişen durumlar için olay yazar. Bağlantısı olmayan kuyunun diğer durumları izlenmez.
    /// </summary>
    public static void Observe(SistemData d)
    {
        lock (gate)
        {
            try
            {
                // If the state file is missing or unreadable, last stays null, which marks this as
                // a first round below; the load is retried on the next call until a round
                // completes.
                last ??= LoadState();
                // Every entry of this round gets this one timestamp, in an invariant format that
                // Read parses back with AssumeLocal.
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                var cur = new Dictionary<string, string>();
                var add = new List<Entry>();
                // Stores the value under key and, when a previous map exists, asks describe for an
                // event: with the old value if it changed, or with null if the key was never seen.
                // describe returns null to stay silent, which the lambdas below do for normal
                // states reached from null. A newly tracked device in a normal state therefore
                // logs nothing, and unchanged values never call describe.
                void track(string key, string value, string station, int devId,
                       Func<string?, string, (string title, string message, string cat)?> describe)
                {
                    cur[key] = value;
                    if (last != null && last.TryGetValue(key, out string? p) && p != value)
                    {
                        var ev = describe(p, value);
                        if (ev is not null) add.Add(new Entry(now, ev.Value.title, ev.Value.message, station, ev.Value.cat, devId));
                    }
                    else if (last != null && !last.ContainsKey(key))
                    {
                        // Bilinmeyen eski değer (yeni izlenen anahtar): önceki değer "yok" sayılır
                        var ev = describe(null, value);
                        if (ev is not null) add.Add(new Entry(now, ev.Value.title, ev.Value.message, station, ev.Value.cat, devId));
                    }
                }

                // Keys are the letter k plus the well number, e.g. well 3 gives k3.online and
                // k3.kapi; a missing device id is stored as 0.
                foreach (var k in d.Kuyular.Where(k => k.Tanimli && !k.Demo))
                {
                    string p = $"k{k.N}";
                    int dev = k.DeviceId ?? 0;
                    track(p + ".online", k.Online ? "1" : "0", k.Ad, dev, (prev, v) => v == "1"
                        ? (prev is null ? null : ("Bağlantı geldi", "Cihaz tekrar veri göndermeye başladı.", "diger"))
                        : ("Bağlantı koptu", "Cihazdan veri gelmiyor.", "ariza"));

                    // Skipped keys are copied from last further down, so an offline well keeps its
                    // last known power, door and fault values, and on reconnection only real
                    // differences from before the outage are logged.
                    if (!k.Online) continue; // bağlantı yokken diğer durumlar izlenmez

                    track(p + ".elektrik", k.ElektrikYok ? "yok" : "var", k.Ad, dev, (prev, v) => v == "yok"
                        ? ("Elektrik kesildi", "Şebeke gerilimi yok — pompa çalışamaz.", "ariza")
                        : (prev is null ? null : ("Elektrik geldi", "Şebeke gerilimi normale döndü.", "diger")));
                    track(p + ".kapi", k.KapiAcik ? "acik" : "kapali", k.Ad, dev, (prev, v) => v == "acik"
                        ? ("Kuyu kapısı açıldı", "Kuyu kapı sensörü: açık.", "guvenlik")
                        : (prev is null ? null : ("Kuyu kapısı kapandı", "Kuyu kapı sensörü: kapalı.", "guvenlik")));
                    track(p + ".acil", k.AcilStop ? "1" : "0", k.Ad, dev, (prev, v) => v == "1"
                        ? ("Acil stop basıldı", "Kuyu pompası acil stop ile durduruldu.", "ariza")
                        : (prev is null ? null : ("Acil stop kaldırıldı", "Acil stop butonu bırakıldı.", "diger")));
                    // The fault signature is the short fault text, a generic word when that text
                    // is empty, or empty when there is no fault; a change of fault text while
                    // still faulted logs a new fault event.
                    string arizaSig = k.Ariza ? (k.ArizaKisa != "" ? k.ArizaKisa : "Arıza") : "";
                    track(p + ".ariza", arizaSig, k.Ad, dev, (prev, v) => v == ""
                        ? (prev is null ? null : ("Arıza giderildi", "Arıza durumu sona erdi.", "diger"))
                        : ("Arıza: " + v, k.ArizaDetay != "" ? k.ArizaDetay : "İnverter arıza bildirdi.", "ariza"));
                    // Pump start and stop are logged only as changes, so a pump seen for the first
                    // time logs nothing in either state; the message depends on whether Mod is
                    // manuel.
                    track(p + ".pompa", k.Calisiyor ? "1" : "0", k.Ad, dev, (prev, v) => prev is null ? null : (v == "1"
                        ? ("Pompa çalıştı", k.Mod == "manuel" ? "Manuel modda açıldı." : "Otomatik olarak çalışmaya başladı.", "diger")
                        : ("Pompa durdu", k.Mod == "manuel" ? "Manuel modda kapatıldı." : "Otomatik olarak durdu.", "diger")));
                }

                var depo = d.Depo;
                if (depo.Tanimli && !depo.Demo)
                {
                    int ddev = depo.DeviceId ?? 0;
                    track("d.online", depo.Online ? "1" : "0", depo.Ad, ddev, (prev, v) => v == "1"
                        ? (prev is null ? null : ("Bağlantı geldi", "Depo cihazı tekrar veri göndermeye başladı.", "diger"))
                        : ("Bağlantı koptu", "Depo cihazından veri gelmiyor.", "ariza"));

                    if (depo.Online)
                    {
                        // A null reading of these nullable reservoir flags is not tracked this
                        // round, so its old value is carried over instead of counting as a change.
                        if (depo.KlorBitti is bool klor) track("d.klor", klor ? "bitti" : "var", depo.Ad, ddev, (prev, v) => v == "bitti"
                            ? ("Klor tankı bitti", "Klor tankı boş — dozaj yapılamıyor.", "ariza")
                            : (prev is null ? null : ("Klor tankı dolduruldu", "Klor tankında klor var.", "diger")));
                        if (depo.KapiAcik is bool dkap) track("d.kapi", dkap ? "acik" : "kapali", depo.Ad, ddev, (prev, v) => v == "acik"
                            ? ("Depo kapısı açıldı", "Depo kapı sensörü: açık.", "guvenlik")
                            : (prev is null ? null : ("Depo kapısı kapandı", "Depo kapı sensörü: kapalı.", "guvenlik")));
                    }
                }

                // Bu turda izlenmeyen anahtarların önceki değerleri korunur
                foreach (var (ky, val) in last ?? [])
                    cur.TryAdd(ky, val);

                // İlk turda (kayıtlı durum yokken) o anki anormal durumlar tek seferlik yazılır.
                if (last is null) foreach (var e in InitialAbnormal(d, now)) add.Add(e);
                // The state advances before the log is appended, so if appending fails, this
                // round's changes are not reported again on the next round.
                last = cur;
                SaveState(cur);
                if (add.Count > 0) Append(add);
            }
            catch (Exception ex)
            {
                // Any failure is written to the application log and swallowed, so the caller's
                // polling continues.
                Log.Write("Olay kaydı yazılamadı: " + ex.Message);
            }
        }
    }

    /// <summary>Uygulama açıldığında durumu zaten anormal olan CANLI cihazlar için olaylar.</summary>
    private static IEnumerable<Entry> InitialAbnormal(SistemData d, string now)
    {
        // Only online wells are checked, in line with the rule that an offline well's other states
        // are not tracked; the reservoir gets no start-up events here.
        foreach (var k in d.Kuyular.Where(k => k.Tanimli && !k.Demo && k.Online))
        {
            int dev = k.DeviceId ?? 0;
            if (k.ElektrikYok) yield return new Entry(now, "Elektrik kesildi", "Kayıt başladığında şebeke gerilimi yoktu.", k.Ad, "ariza", dev);
            if (k.KapiAcik) yield return new Entry(now, "Kuyu kapısı açıldı", "Kayıt başladığında kapı açıktı.", k.Ad, "guvenlik", dev);
            if (k.Ariza) yield return new Entry(now, "Arıza: " + (k.ArizaKisa != "" ? k.ArizaKisa : "Arıza"), k.ArizaDetay, k.Ad, "ariza", dev);
        }
    }

    // ---------------------------------------------------------------
    // Depolama
    // ---------------------------------------------------------------
    private sealed record Entry(string At, string Title, string Message, string Station, string Category, int DeviceId);

    /// <summary>
    /// Returns null both when the file is absent and when it cannot be read or parsed, so a damaged
    /// state file is handled like a first run.
    /// </summary>
    private static Dictionary<string, string>? LoadState()
    {
        try { return File.Exists(StateFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StateFile)) : null; }
        catch { return null; }
    }

    private static void SaveState(Dictionary<string, string> s)
    {
        Directory.CreateDirectory(AppInfo.DataFolder);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(s));
    }

    private static void Append(List<Entry> entries)
    {
        Directory.CreateDirectory(AppInfo.DataFolder);
        var sb = new StringBuilder();
        foreach (var e in entries)
        {
            sb.AppendLine(JsonSerializer.Serialize(new { at = e.At, title = e.Title, message = e.Message, station = e.Station, category = e.Category, deviceId = e.DeviceId }));
            Log.Write($"Olay: {e.Station} — {e.Title}");
        }
        File.AppendAllText(LogFile, sb.ToString(), Encoding.UTF8);

        var lines = File.ReadAllLines(LogFile);
        if (lines.Length > MaxLines)
            File.WriteAllLines(LogFile, lines[^MaxLines..], Encoding.UTF8);
    }

    // ---------------------------------------------------------------
    // Okuma (Olay Kaydı penceresi)
    // ---------------------------------------------------------------
    public static List<EventItem> Read(int max = 400)
    {
        var list = new List<EventItem>();
        lock (gate)
        {
            try
            {
                if (!File.Exists(LogFile)) return list;
                var now = DateTime.Now;
                // Lines are appended oldest first, so reversing and taking max yields the newest
                // events, newest first. A line that is not a JSON object is skipped, but invalid
                // JSON throws, and the entries gathered so far are returned.
                foreach (string line in File.ReadLines(LogFile).Reverse().Take(max))
                {
                    if (JsonNode.Parse(line) is not JsonObject o) continue;
                    // A missing or unparsable time leaves At null and both time texts empty.
                    DateTime? at = DateTime.TryParse(J.Str(o, "at", ""), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt) ? dt : null;
                    list.Add(new EventItem
                    {
                        Title = J.Str(o, "title", ""),
                        Message = J.Str(o, "message", ""),
                        Station = J.Str(o, "station", ""),
                        Category = J.Str(o, "category", "diger"),
                        DeviceId = J.Int(o, "deviceId") ?? 0,
                        At = at,
                        TimeFull = at?.ToString("dd.MM.yyyy HH:mm:ss", Fmt.TR) ?? "",
                        TimeRelative = at is null ? "" : Rel(now - at.Value),
                    });
                }
            }
            catch (Exception ex) { Log.Write("Olay kaydı okunamadı: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// Only the log is deleted; the state file stays, so later rounds still report only new
    /// changes.
    /// </summary>
    public static void Clear()
    {
        lock (gate)
        {
            try { if (File.Exists(LogFile)) File.Delete(LogFile); }
            catch (Exception ex) { Log.Write("Olay kaydı silinemedi: " + ex.Message); }
        }
    }

    /// <summary>
    /// Whole units are truncated, e.g. 90 minutes gives 1 sa önce and 47 hours gives 1 gün önce; a
    /// negative span, from a time later than now, falls into the first case.
    /// </summary>
    private static string Rel(TimeSpan d)
    {
        if (d.TotalMinutes < 1) return "az önce";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} dk önce";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} sa önce";
        return $"{(int)d.TotalDays} gün önce";
    }
}
