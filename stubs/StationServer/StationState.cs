/*
 * Stand-in for the station server: the in-memory state it answers from, and the small simulation that
 * moves it. The seed is one depot (Yazla Ana Depo) and four wells, an admin and a muhtar. Tick runs
 * before every request: wells run by their mode (manual command, or automatic by allowed hours and
 * depot level thresholds), counters and the depot level follow the flows, a pending inverter reset
 * clears the fault after 5 s and a pending level calibration completes after 5 s. Readings that are
 * not state (frequency, voltages) swing slowly with the clock, as on a real station.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Stubs.Station;

/// <summary>An il or ilçe of the location tree; an ilçe lists its köy/mahalle names.</summary>
internal sealed class Place
{
    public string Label = "";
    public Dictionary<string, Place> Districts = new();
    public List<string> Settlements = new();
}

internal sealed record Slot(string Title, bool Enabled, string From, string To, int WorkSec, int RestMin);

/// <summary>One station device: a well (rol "kuyu") with its pump, or the depot (rol "depo").</summary>
internal sealed class Device
{
    public int Id;
    public string Code = "", Name = "", Rol = "kuyu", Province = "", District = "", Settlement = "";
    public bool Online = true;
    // kuyu: pump rate (m³/h at 50 Hz), target, control state, fault, counters and parameters
    public double Profile = 40, TotalL, Kwh;
    public bool AnaDepo = true, Running, AllowOn, ForbidOn;
    public string Hedef = "Ana Depo", Mode = "otomatik", AutoSource = "seviye", Cmd = "kapat", Pending = "", Boru = "kapat", Fault = "", FaultDetail = "";
    public string AllowFrom = "06:00", AllowTo = "18:00", ForbidFrom = "17:30", ForbidTo = "08:00";
    public DateTime RunSince, PendingAt;
    public int StartPct = 40, StopPct = 90, Konfig = 1;
    public double? Per100;
    // depo: level (%), valve, chlorine dosing program and level sensor calibration
    public double Level = 72;
    public string Vana = "ac", DozajMode = "otomatik", DozajManual = "kapat", KlorMode = "debimetre";
    public bool KlorMaster = true, Inverted;
    public int Pulses = 10, PulseSec = 12, WaitSec = 120, CalKnown;
    public List<Slot> Slots = [new("Gündüz", true, "06:00", "17:00", 15, 15)];
    public Dictionary<int, (bool Aktif, double Katsayi)> KlorKuyu = new();
    public string CalStatus = "idle", CalMode = "", CalMessage = "";
    public int? EmptyAdc = 745, PointPct = 60;
    public DateTime CalAt;
    public bool IsDepot => Rol == "depo";
}

internal sealed class User
{
    public int Id, Avatar;
    public string Username = "", Password = "", Display = "", Phone = "", Role = "muhtar", Province = "", District = "", Settlement = "";
    public bool Active = true;
    public List<int> DeviceIds = new();
    public DateTime CreatedAt, ClearedAt;
    public byte[]? Photo;
    public bool Admin => Role == "admin";
    /// <summary>Settings and mode changes: every role but muhtar, which watches and runs the pump only.</summary>
    public bool Edit => Role != "muhtar";
}

internal sealed record Event(DateTime At, string Title, string Message, string Station, string Category, string Status, int DeviceId);
internal sealed record Reply(bool IsStaff, string Author, DateTime At, string Message);
internal sealed record Attachment(int Id, int TicketId, string Name, string Mime, byte[] Data);

internal sealed class Ticket
{
    public int Id, OwnerId;
    public int? DeviceId;
    public string Status = "acik", Subject = "", Body = "", Category = "", Priority = "";
    public Dictionary<string, string> Contact = new();
    public DateTime CreatedAt, UpdatedAt;
    public List<Reply> Replies = new();
}

internal sealed class StationState
{
    public const int PasswordMin = 6;
    public static readonly CultureInfo TR = CultureInfo.GetCultureInfo("tr-TR");
    public static readonly (string Key, string Label, string Desc)[] Roles =
    [
        ("il", "İl yöneticisi", "İldeki tüm istasyonları izler; pompa ve ayar komutu verir."),
        ("ilce", "İlçe yöneticisi", "İlçedeki istasyonları izler; pompa ve ayar komutu verir."),
        ("muhtar", "Muhtar (izleme + pompa)", "Atanan istasyonları izler ve pompayı açıp kapatır."),
    ];

    public readonly Dictionary<string, Place> Tree = new();
    public readonly List<Device> Devices = new();
    public readonly List<User> Users = new();
    public readonly List<Event> Events = new();
    public readonly List<Ticket> Tickets = new();
    public readonly List<Attachment> Files = new();
    private readonly Dictionary<string, int> tokens = new();
    private int seq = 100;
    private DateTime last;

    public StationState(DateTime now)
    {
        last = now;
        Tree["isparta"] = new Place { Label = "Isparta", Districts =
        {
            ["egirdir"] = new Place { Label = "Eğirdir", Settlements = ["Barla", "Bedre", "Yazla"] },
            ["yalvac"] = new Place { Label = "Yalvaç", Settlements = ["Bağkonak", "Kumdanlı"] },
        } };
        Tree["burdur"] = new Place { Label = "Burdur", Districts = { ["merkez"] = new Place { Label = "Merkez", Settlements = ["Çendik", "Kozluca"] } } };

        Device Seed(int id, string code, string name, string rol, string settlement, double profile = 0)
        {
            var d = new Device { Id = id, Code = code, Name = name, Rol = rol, Province = "isparta", District = "egirdir",
                Settlement = settlement, Profile = profile, Running = rol == "kuyu", RunSince = now };
            Devices.Add(d);
            return d;
        }
        Seed(20, "DP-201", "Yazla Ana Depo", "depo", "Yazla").Per100 = 12.4;
        Seed(11, "KY-101", "Yazla Kuyu 1", "kuyu", "Yazla", 42).Per100 = 55;
        Seed(12, "KY-102", "Yazla Kuyu 2", "kuyu", "Yazla", 38).Per100 = 55;
        var bedre = Seed(13, "KY-103", "Bedre Kuyu", "kuyu", "Bedre", 45);
        (bedre.Fault, bedre.FaultDetail) = ("OC", "Aşırı akım — inverter reset bekliyor");
        var barla = Seed(14, "KY-104", "Barla Kuyu", "kuyu", "Barla", 36);
        (barla.AnaDepo, barla.Hedef) = (false, "Barla deposu");

        Users.Add(new User { Id = 1, Username = "admin", Password = "admin123", Display = "Sistem Yöneticisi", Phone = "0246 000 00 00",
            Role = "admin", Province = "isparta", CreatedAt = now.AddDays(-400) });
        Users.Add(new User { Id = 2, Username = "muhtar", Password = "muhtar123", Display = "Ayşe Yılmaz", Phone = "0532 000 00 00",
            Role = "muhtar", Province = "isparta", District = "egirdir", Settlement = "Yazla", DeviceIds = [11, 12, 20], CreatedAt = now.AddDays(-90) });

        foreach (var (min, title, text, id, cat, status) in new[]
        {
            (35, "Elektrik geldi", "Şebeke gerilimi normale döndü (392 V)", 11, "diger", "Kapandı"),
            (48, "Elektrik gitti", "Şebeke kesintisi — pompa durdu", 11, "ariza", "Kapandı"),
            (95, "İnverter arızası", "Bedre Kuyu — aşırı akım (OC)", 13, "ariza", "Açık"),
            (210, "Depo kapısı açıldı", "Yazla Ana Depo kapısı kartla açıldı", 20, "guvenlik", "Onaylı"),
        })
            AddEvent(now.AddMinutes(-min), title, text, Devices.First(d => d.Id == id), cat, status);
    }

    public int NextId() => ++seq;
    public Device Depot => Devices.First(d => d.IsDepot);
    public IEnumerable<Device> Wells => Devices.Where(d => !d.IsDepot);
    public IEnumerable<Device> Feeders => Wells.Where(d => d.AnaDepo);

    public void AddEvent(DateTime at, string title, string message, Device? d, string category, string status) =>
        Events.Add(new Event(at, title, message, d?.Name ?? "Sistem", category, status, d?.Id ?? 0));

    // ------------------------------------------------------------ users and sessions

    public string NewToken(User u)
    {
        var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
        tokens[t] = u.Id;
        return t;
    }

    /// <summary>A deactivated user's sessions stop working at once.</summary>
    public User? UserByToken(string auth) =>
        auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && tokens.TryGetValue(auth[7..].Trim(), out var id)
            ? Users.FirstOrDefault(u => u.Id == id && u.Active) : null;

    public static string CheckPassword(string p) =>
        p.Length >= PasswordMin ? p : throw new Err($"Şifre en az {PasswordMin} karakter olmalı.");

    public static string RoleLabel(string role) => role == "admin" ? "Sistem yöneticisi" : Roles.FirstOrDefault(r => r.Key == role).Label ?? role;

    /// <summary>Admin sees every device, il and ilçe users their area, a muhtar the devices assigned to them.</summary>
    public IEnumerable<Device> Visible(User u) => Devices.Where(d => u.Role switch
    {
        "admin" => true,
        "il" => d.Province == u.Province,
        "ilce" => d.Province == u.Province && d.District == u.District,
        _ => u.DeviceIds.Contains(d.Id),
    });

    public Device Device(User u, int id) => Visible(u).FirstOrDefault(d => d.Id == id) ?? throw new Err("Cihaz bulunamadı.", 404);

    public JsonObject UserJson(User u, bool account)
    {
        var o = new JsonObject { ["id"] = u.Id, ["username"] = u.Username, ["display"] = u.Display, ["role"] = u.Role, ["avatar"] = u.Avatar };
        if (account) { o["phone"] = u.Phone; o["roleLabel"] = RoleLabel(u.Role); }
        return o;
    }

    public static JsonObject Perms(User u) =>
        new() { ["edit"] = u.Edit, ["pump"] = true, ["manageUsers"] = u.Admin, ["manageDevices"] = u.Admin };

    // ------------------------------------------------------------ location tree

    /// <summary>Checks the first `levels` parts (il key, ilçe key, köy name) against the tree and returns the il
    /// (one level) or ilçe node.</summary>
    public Place CheckPlace(int levels, string prov, string dist = "", string sett = "")
    {
        var p = Tree.GetValueOrDefault(prov);
        var d = p?.Districts.GetValueOrDefault(dist);
        if (p is null || (levels > 1 && d is null) || (levels > 2 && !d!.Settlements.Contains(sett)))
            throw new Err("Konum listede yok: il, ilçe ve köy / mahalle listeden seçilmeli.");
        return levels == 1 ? p : d!;
    }

    /// <summary>Labels joined with " / ", empty parts left out, e.g. "Isparta / Eğirdir / Yazla".</summary>
    public string Scope(string prov, string dist = "", string sett = "")
    {
        var p = Tree.GetValueOrDefault(prov);
        return string.Join(" / ", new[] { p?.Label ?? prov, p?.Districts.GetValueOrDefault(dist)?.Label ?? dist, sett }.Where(x => x != ""));
    }

    public string Location(Device d) => Scope(d.Province, d.District, d.Settlement);

    public JsonObject TreeJson() => new(Tree.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)new JsonObject
    {
        ["label"] = p.Value.Label,
        ["districts"] = new JsonObject(p.Value.Districts.Select(d => KeyValuePair.Create(d.Key, (JsonNode?)new JsonObject
        {
            ["label"] = d.Value.Label,
            ["settlements"] = Api.Arr(d.Value.Settlements, s => s),
        }))),
    })));

    /// <summary>Adds an il, an ilçe to an il, or a köy/mahalle to an ilçe; returns the new key (il/ilçe) and label.</summary>
    public (string Key, string Label) AddLocation(string kind, string name, string prov, string dist)
    {
        if (name == "") throw new Err("Ad boş olamaz.");
        if (kind == "settlement")
        {
            var list = CheckPlace(2, prov, dist).Settlements;
            if (list.Contains(name)) throw new Err("Bu ad listede zaten var.");
            list.Add(name);
            return ("", name);
        }
        var level = kind switch
        {
            "province" => Tree,
            "district" => CheckPlace(1, prov).Districts,
            _ => throw new Err("Bilinmeyen konum türü."),
        };
        var key = string.Concat(name.ToLower(TR).Select(ch => "çğıöşü".IndexOf(ch) is >= 0 and var i ? "cgiosu"[i] : char.IsAsciiLetterOrDigit(ch) ? ch : '-')).Trim('-');
        if (key == "" || level.ContainsKey(key) || level.Values.Any(p => p.Label.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new Err("Bu ad listede zaten var ya da geçersiz.");
        level[key] = new Place { Label = name };
        return (key, name);
    }

    // ------------------------------------------------------------ simulation

    private static double Wave(DateTime now, double period, double phase) =>
        Math.Sin((now.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds / period + phase);
    public static double Hz(Device d, DateTime now) => d.Running ? 48.6 + Wave(now, 7, d.Id) * 0.8 : 0;
    public static double Debi(Device d, DateTime now) => d.Running ? d.Profile * Hz(d, now) / 50 : 0;
    public static double Amp(Device d, DateTime now) => d.Running ? 52 + d.Id % 5 + Wave(now, 5, d.Id) * 0.4 : 0;
    public static double WellLevel(Device d, DateTime now) => 60 + Wave(now, 40, d.Id) * 6;
    /// <summary>Depot outflow in m³/h: town consumption while the valve is open.</summary>
    public static double OutFlow(Device dp, DateTime now) => dp.Vana == "ac" ? 55 + Wave(now, 600, 0) * 10 : 0;

    public void Tick(DateTime now)
    {
        double dt = Math.Clamp((now - last).TotalSeconds, 0, 3600);
        last = now;
        var dp = Depot;
        foreach (var w in Wells)
        {
            // A reset reaches the device at its next exchange (5 s here) and clears the inverter fault.
            if (w.Pending == "reset" && (now - w.PendingAt).TotalSeconds >= 5) w.Pending = w.Fault = w.FaultDetail = "";
            bool run = w.Online && w.Fault == "" && (w.Mode == "manuel" ? w.Cmd == "ac" : HoursOk(w, now) && LevelAllows(w, dp));
            if (run && !w.Running) w.RunSince = now;
            w.Running = run;
            w.TotalL += Debi(w, now) * dt / 3.6;
            w.Kwh += Kw(w, now) * dt / 3600;
        }
        if (dp.CalStatus == "pending" && (now - dp.CalAt).TotalSeconds >= 5) FinishCalibration(dp);
        // 200 m³ tank: filled by the running feeder wells, emptied through the open valve.
        double outFlow = OutFlow(dp, now);
        dp.TotalL += outFlow * dt / 3.6;
        dp.Level = Math.Clamp(dp.Level + (Feeders.Sum(w => Debi(w, now)) - outFlow) * dt / 3600 / 200 * 100, 0, 100);
    }

    private static bool HoursOk(Device w, DateTime now)
    {
        var hm = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        return !(w.AllowOn && !InWindow(hm, w.AllowFrom, w.AllowTo)) && !(w.ForbidOn && InWindow(hm, w.ForbidFrom, w.ForbidTo));
    }

    /// <summary>Hysteresis on the depot level: a running well stops at StopPct, a stopped one starts below
    /// StartPct. Wells of other depots, or an uncalibrated level sensor, leave the pump running.</summary>
    private static bool LevelAllows(Device w, Device dp) =>
        !w.AnaDepo || dp.EmptyAdc is null || dp.Level < (w.Running ? w.StopPct : w.StartPct);

    /// <summary>HH:mm window; one that passes midnight (17:30–08:00) wraps.</summary>
    public static bool InWindow(string hm, string from, string to) => string.CompareOrdinal(from, to) <= 0
        ? string.CompareOrdinal(hm, from) >= 0 && string.CompareOrdinal(hm, to) < 0
        : string.CompareOrdinal(hm, from) >= 0 || string.CompareOrdinal(hm, to) < 0;

    public static bool DozajRuns(Device dp, DateTime now, IEnumerable<Device> feeders) => dp.DozajMode == "manuel"
        ? dp.DozajManual == "ac"
        : dp.KlorMaster && dp.KlorMode switch
        {
            "zamanli" => dp.Slots.Any(s => s.Enabled && InWindow(now.ToString("HH:mm", CultureInfo.InvariantCulture), s.From, s.To)),
            "pompa_bagli" => feeders.Any(w => w.Running && dp.KlorKuyu.GetValueOrDefault(w.Id, (Aktif: true, Katsayi: 1.0)).Aktif),
            _ => OutFlow(dp, now) > 0,
        };

    public static string KlorSummary(Device dp) => !dp.KlorMaster ? "Program kapalı" : dp.KlorMode switch
    {
        "debimetre" => $"Debimetreli · her {dp.Pulses} pulse'ta {dp.PulseSec} sn dozaj",
        "pompa_bagli" => $"Pompa bağlı · kuyu çalışınca {dp.WaitSec} sn bekle, {dp.PulseSec} sn dozaj",
        _ => $"Zamanlı · {dp.Slots.Count(s => s.Enabled)} etkin dilim",
    };

    /// <summary>The level a well's thresholds act on, whether it is usable and why not.</summary>
    public (int? Level, bool Ready, string Note) SeviyeOf(Device w)
    {
        var dp = Depot;
        if (!w.AnaDepo) return (null, false, w.Hedef + " seviyesi izlenmiyor; eşikler uygulanmaz.");
        return dp.EmptyAdc is null ? (null, false, "Depo seviye kalibrasyonu yapılmadı.") : ((int)Math.Round(dp.Level), true, "");
    }

    /// <summary>12-bit reading of the 4–20 mA level sensor over 150 Ω at 3.3 V; inverted sensors give 20 mA when empty.</summary>
    public static int AdcAt(double mA) => (int)Math.Round(mA * 150 / 1000 / 3.3 * 4095);
    public static int Adc(Device dp) => AdcAt(dp.Inverted ? 20 - 16 * dp.Level / 100 : 4 + 16 * dp.Level / 100);

    /// <summary>The device takes the requested point from its sensor reading at this moment.</summary>
    private static void FinishCalibration(Device dp)
    {
        int adc = Adc(dp);
        string what;
        (dp.EmptyAdc, dp.PointPct, dp.Inverted, what) = dp.CalMode switch
        {
            "empty" => (adc, dp.PointPct, dp.Inverted, "boş seviye"),
            "empty_4ma" => (AdcAt(4), dp.PointPct, false, "4 mA boş kabul"),
            "ters_4_20" => (AdcAt(20), dp.PointPct, true, "ters sensör"),
            "point2" => (dp.EmptyAdc, dp.CalKnown, dp.Inverted, $"ikinci nokta %{dp.CalKnown}"),
            _ => (dp.EmptyAdc, (int?)dp.CalKnown, dp.Inverted, $"doluluk %{dp.CalKnown}"),
        };
        dp.CalStatus = "success";
        dp.CalMessage = $"Kalibrasyon tamamlandı: {what} · sensör ham değeri {adc}.";
    }

    private static (double[] V, double[] I, double Cos) Phases(Device w, DateTime now)
    {
        double W(double a, double p) => Wave(now, p, w.Id * 1.7) * a;
        double amp = w.Running ? Amp(w, now) : 0.4;
        return ([224 + W(.6, 7), 224.3 + W(.5, 9), 223.8 + W(.6, 11)],
            [amp - .6 + W(.3, 5), amp + .5 + W(.3, 6), amp + .1 + W(.3, 8)],
            w.Running ? 0.93 + W(.01, 13) : 0);
    }

    public static double Kw(Device w, DateTime now)
    {
        var (v, i, cos) = Phases(w, now);
        return v.Zip(i, (a, b) => a * b / 1000 * cos).Sum();
    }

    /// <summary>The well's energy analyzer reading (canli.php "enerji"); index 3 of pf/p/q/s is the total.</summary>
    public static JsonObject Enerji(Device w, DateTime now)
    {
        var (v, i, cos) = Phases(w, now);
        double[] s = [.. v.Zip(i, (a, b) => a * b / 1000)], p = [.. s.Select(x => x * cos)], q = [.. s.Zip(p, (a, b) => Math.Sqrt(a * a - b * b))];
        double[] hz = [50 + Wave(now, 3, w.Id) * .03, 50 + Wave(now, 4, w.Id) * .03, 49.98 + Wave(now, 5, w.Id) * .03];
        JsonArray A(IEnumerable<double> xs) => Api.Arr(xs, x => Math.Round(x, 2));
        double Unb(double[] x) => Math.Round((x.Max() - x.Min()) / x.Average() * 100, 1);
        var meter = new JsonObject
        {
            ["id"] = w.Id, ["ok"] = w.Online, ["ct"] = 20, ["vt"] = 1,
            ["v"] = A(v), ["vMin"] = A(v.Select(x => x - 12)), ["vMax"] = A(v.Select(x => x + 6)), ["vAvg"] = A(v.Select(x => x - .2)),
            ["vll"] = A(v.Select(x => x * Math.Sqrt(3))), ["i"] = A(i), ["iMax"] = A(i.Select(x => w.Running ? x * 3.1 : x)),
            ["iDmd"] = A(i.Select(x => x + .5)), ["hz"] = A(hz), ["cos"] = A(i.Select(_ => cos)),
            ["pf"] = A([cos, cos, cos, cos]), ["p"] = A(p.Append(p.Sum())), ["q"] = A(q.Append(q.Sum())), ["s"] = A(s.Append(s.Sum())),
            ["iN"] = w.Running ? .4 : .05, ["iTot"] = Math.Round(i.Sum(), 2), ["kwh"] = Math.Round(w.Kwh, 1),
            ["vPhase"] = Math.Round(v.Average(), 1), ["vLine"] = Math.Round(v.Average() * Math.Sqrt(3), 1), ["iAvg"] = Math.Round(i.Average(), 2),
            ["hzAvg"] = Math.Round(hz.Average(), 2), ["pfTot"] = Math.Round(cos, 3), ["kw"] = Math.Round(p.Sum(), 2),
            ["unbV"] = Unb(v), ["unbI"] = w.Running ? Unb(i) : 0, ["running"] = w.Running,
        };
        return new JsonObject { ["at"] = Iso(now), ["ageSec"] = 4, ["meter"] = meter };
    }

    // ------------------------------------------------------------ texts

    public static string Stamp(DateTime t) => t.ToString("dd.MM.yyyy HH:mm:ss", TR);
    public static string Iso(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    public static string N(double v, int dec) => v.ToString("N" + dec, TR);
    public static string Litre(double v) => v < 10000 ? N(v, 0) + " L" : N(v / 1000, 1) + " m³";
    public static string Sure(int sec) => sec > 0 ? $"{sec / 3600} sa {sec % 3600 / 60} dk" : "—";

    public static string Rel(TimeSpan d) =>
        d.TotalMinutes < 1 ? "az önce" : d.TotalMinutes < 60 ? $"{(int)d.TotalMinutes} dk önce"
        : d.TotalHours < 24 ? $"{(int)d.TotalHours} sa önce" : $"{(int)d.TotalDays} gün önce";
}
