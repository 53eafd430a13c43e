/*
 * Stand-in for the station server: the endpoints that src/Core calls (login, scada, canli, control,
 * events, report) and the account endpoint hesap.php. Replies carry exactly the keys the client's
 * parsers read (SistemData, CanliData, ControlState, EnergyMeter, EventItem, ReportData) and are built
 * from the state at the time of the request.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Stubs.Station;

internal static class CoreApi
{
    public static void Map(WebApplication app, StationState st)
    {
        app.Map(st, "login.php", Login, anon: true);
        app.Map(st, "scada.php", Scada);
        app.Map(st, "canli.php", Canli);
        app.Map(st, "control.php", Control);
        app.Map(st, "events.php", Events);
        app.Map(st, "report.php", Report);
        app.Map(st, "hesap.php", Hesap);
    }

    private static IResult Login(Call c)
    {
        var u = c.St.Users.FirstOrDefault(x => x.Username == c.Str("username") && x.Password == Api.Str(c.Body, "password"))
            ?? throw new Err("Kullanıcı adı veya şifre hatalı.", 401);
        if (!u.Active) throw new Err("Hesabınız pasif; yöneticinize başvurun.", 403);
        return Api.Ok(new JsonObject { ["token"] = c.St.NewToken(u), ["user"] = c.St.UserJson(u, false) });
    }

    private static IResult Scada(Call c)
    {
        var st = c.St;
        var now = DateTime.Now;
        var mine = st.Visible(c.Me).ToList();
        var wells = st.Wells.ToList();
        var dp = mine.FirstOrDefault(d => d.IsDepot);
        JsonNode? V(Device w, double x) => w.Online ? Math.Round(x, 1) : null;
        return Api.Ok(new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["kuyular"] = Api.Arr(mine.Where(d => !d.IsDepot), w => new JsonObject
                {
                    ["n"] = wells.IndexOf(w) + 1, ["ad"] = w.Name, ["istasyon"] = w.Code, ["demo"] = false, ["anaDepo"] = w.AnaDepo,
                    ["hedef"] = w.Hedef, ["tanimli"] = true, ["deviceId"] = w.Id, ["online"] = w.Online, ["calisiyor"] = w.Running,
                    ["mod"] = w.Mode, ["ariza"] = w.Fault != "", ["arizaKisa"] = w.Fault, ["arizaDetay"] = w.FaultDetail,
                    ["acilStop"] = false, ["elektrikYok"] = false, ["kapiAcik"] = false, ["acEsik"] = w.StartPct, ["kapatEsik"] = w.StopPct,
                    ["hz"] = V(w, StationState.Hz(w, now)), ["debi"] = V(w, StationState.Debi(w, now)), ["akim"] = V(w, StationState.Amp(w, now)),
                    ["seviye"] = V(w, StationState.WellLevel(w, now)), ["sonVeri"] = w.Online ? StationState.Stamp(now) : "",
                    ["enerji"] = StationState.Enerji(w, now),
                }),
                ["depo"] = dp is null ? null : new JsonObject
                {
                    ["ad"] = dp.Name, ["istasyon"] = dp.Code, ["tanimli"] = true, ["online"] = dp.Online, ["deviceId"] = dp.Id, ["demo"] = false,
                    ["seviye"] = dp.EmptyAdc is null ? null : Math.Round(dp.Level, 1), ["klorBitti"] = false, ["kapiAcik"] = false,
                    ["sonVeri"] = StationState.Stamp(now), ["cikisLitre"] = Math.Round(StationState.OutFlow(dp, now) * 1000 / 60, 1),
                    ["toplamLitre"] = Math.Round(dp.TotalL, 1), ["cikisDebi"] = Math.Round(StationState.OutFlow(dp, now), 2),
                    ["toplamM3"] = Math.Round(dp.TotalL / 1000, 2),
                },
                ["demo"] = false,
                ["zaman"] = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            },
            ["user"] = st.UserJson(c.Me, false),
            ["perms"] = StationState.Perms(c.Me),
        });
    }

    private static IResult Canli(Call c)
    {
        var st = c.St;
        var now = DateTime.Now;
        var d = st.Device(c.Me, c.QInt("id"));
        var o = new JsonObject
        {
            ["device"] = new JsonObject { ["id"] = d.Id, ["name"] = d.Name, ["code"] = d.Code, ["location"] = st.Location(d),
                ["hasWell"] = !d.IsDepot, ["hasDepot"] = d.IsDepot },
            ["live"] = d.IsDepot ? DepoLive(d, now) : KuyuLive(st, d, now),
            ["ctl"] = d.IsDepot ? DepoCtl(st, d, now) : KuyuCtl(st, d),
            ["perms"] = StationState.Perms(c.Me),
            ["zaman"] = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        };
        if (!d.IsDepot) o["enerji"] = StationState.Enerji(d, now);
        return Api.Ok(o);
    }

    private static JsonObject Unit(string tip, Device d, DateTime now) => new()
    {
        ["tip"] = tip, ["name"] = d.Name, ["online"] = d.Online, ["sebekeCubuk"] = d.Online ? 3 + d.Id % 3 : 0,
        ["sebekeLabel"] = d.Online ? $"{3 + d.Id % 3}/5" : "—", ["lastLabel"] = d.Online ? StationState.Stamp(now) : "—",
        ["lastRel"] = d.Online ? "az önce" : "",
    };

    /// <summary>The command the well is following: a pending reset, the manual command, or the automatic run state.</summary>
    private static string Komut(Device w) => w.Pending != "" ? w.Pending : w.Mode == "manuel" ? w.Cmd : w.Running ? "ac" : "kapat";

    private static JsonObject KuyuLive(StationState st, Device w, DateTime now)
    {
        bool on = w.Online, run = w.Running;
        double hz = StationState.Hz(w, now);
        string komut = Komut(w);
        var (tone, title, detail) =
            w.Fault != "" ? ("stop", "Kuyu arızada", w.FaultDetail)
            : w.Mode == "manuel" ? ("manual", run ? "Kuyu çalışıyor — manuel" : "Kuyu durdu — manuel", "Manuel mod: pompa elle " + (run ? "açıldı." : "kapatıldı."))
            : run ? ("run", "Kuyu çalışıyor", w.AnaDepo ? $"Otomatik · ana depo %{Math.Round(st.Depot.Level)} — doluma devam ediyor" : "Otomatik · " + w.Hedef.ToLower(StationState.TR) + " doluyor")
            : ("stop", "Kuyu duruyor", !on ? "Cihazdan veri gelmiyor." : $"Depo %{Math.Round(st.Depot.Level)} — açılış eşiği %{w.StartPct} ya da çalışma saati bekleniyor.");
        return new JsonObject
        {
            ["connected"] = on, ["connLabel"] = on ? "Çevrimiçi" : "Çevrimdışı",
            ["elektrikKnown"] = on, ["elektrikGitti"] = false, ["elektrikLabel"] = on ? "Var" : "Bilinmiyor",
            ["freq"] = Math.Round(hz, 1), ["preset"] = 50, ["rpm"] = Math.Round(hz * 58), ["guc"] = Math.Round(StationState.Kw(w, now), 1),
            ["sebeke"] = on ? 392 + w.Id % 4 : null, ["ciko"] = Math.Round(380 * hz / 50), ["cikoa"] = Math.Round(StationState.Amp(w, now), 1),
            ["bara"] = on ? 548 : null, ["pv"] = 0, ["sicaklik"] = on ? 36 + (run ? 5 : 0) : null,
            ["well"] = Math.Round(StationState.WellLevel(w, now), 1), ["wellKnown"] = on, ["wellOnline"] = on,
            ["wellDebimetreL"] = Math.Round(w.TotalL), ["pompaDebi"] = Math.Round(StationState.Debi(w, now), 1),
            ["calismaSuresi"] = run ? (int)(now - w.RunSince).TotalSeconds : null,
            ["running"] = run, ["durum"] = run ? "İleri çalışıyor" : "Durdu",
            ["boruIsitici"] = w.Boru == "ac", ["boruIsiticiLabel"] = w.Boru == "ac" ? "Çalışıyor" : "Kapalı",
            ["kuyuKapiAcik"] = on ? false : null, ["ky1Label"] = on ? StationState.Stamp(now) : "—",
            ["mod"] = w.Mode, ["autoSource"] = w.AutoSource,
            ["modLabel"] = w.Mode == "manuel" ? "Manuel" : w.AutoSource == "samandira" ? "Otomatik · şamandıra" : "Otomatik · seviye",
            ["komut"] = komut, ["komutLabel"] = komut switch { "ac" => "Aç", "kapat" => "Kapat", "reset" => "Reset", _ => "—" },
            ["storyTone"] = tone, ["storyTitle"] = title, ["storyDetail"] = detail, ["acilStop"] = false,
            ["fault"] = new JsonObject { ["active"] = w.Fault != "", ["label"] = w.Fault, ["detail"] = w.FaultDetail },
            ["unitStatus"] = new JsonArray(Unit("KY1", w, now)),
        };
    }

    private static JsonObject DepoLive(Device dp, DateTime now)
    {
        bool known = dp.EmptyAdc is not null, open = dp.Vana == "ac", full = dp.Level >= 98;
        double flow = StationState.OutFlow(dp, now);
        return new JsonObject
        {
            ["connected"] = dp.Online, ["connLabel"] = "Çevrimiçi", ["elektrikKnown"] = true, ["elektrikLabel"] = "Var",
            ["tank"] = known ? Math.Round(dp.Level, 1) : null, ["tankKnown"] = known, ["tankLabel"] = known ? "%" + Math.Round(dp.Level) : "Kalibrasyon yok",
            ["depotKnown"] = true, ["depotOnline"] = dp.Online, ["depotOutKnown"] = true,
            ["depotOutPeriod"] = Math.Round(flow * 1000 / 60, 1), ["depotOutTotal"] = Math.Round(dp.TotalL, 1),
            ["depotFlow"] = Math.Round(flow, 2), ["depotTotalM3"] = Math.Round(dp.TotalL / 1000, 2),
            ["klorBitti"] = false, ["depotKapiAcik"] = false, ["tasma"] = full ? "Taşma" : "Normal",
            ["samandiraLabel"] = full ? "Üst şamandıra" : "Normal",
            ["samandiraHint"] = full ? "Depo dolu; kuyular durmalı." : "Seviye sensörü ve şamandıra uyumlu.",
            ["depotAkuLabel"] = "12,6 V", ["dp1Label"] = StationState.Stamp(now),
            ["vanaOpen"] = open, ["vanaLabel"] = open ? "Açık" : "Kapalı",
            ["unitStatus"] = new JsonArray(Unit("DP1", dp, now)),
        };
    }

    private static JsonObject KuyuCtl(StationState st, Device w)
    {
        var (level, ready, note) = st.SeviyeOf(w);
        return new JsonObject
        {
            ["wellMode"] = w.Mode, ["autoSource"] = w.AutoSource, ["storedCmd"] = w.Cmd, ["pendingCmd"] = Komut(w),
            ["oneShot"] = w.Pending == "reset", ["boruCmd"] = w.Boru, ["depotIndex"] = 0, ["pompa"] = 1,
            ["startPct"] = w.StartPct, ["stopPct"] = w.StopPct, ["depoSeviye"] = level, ["seviyeHazir"] = ready, ["seviyeNot"] = note,
        };
    }

    private static JsonObject DepoCtl(StationState st, Device dp, DateTime now)
    {
        bool run = StationState.DozajRuns(dp, now, st.Feeders);
        return new JsonObject
        {
            ["depotIndex"] = 0, ["vanaCmd"] = dp.Vana, ["dozajMode"] = dp.DozajMode, ["dozajManualCmd"] = dp.DozajManual,
            ["dozajRunning"] = run, ["dozajRunningLabel"] = run ? "Çalışıyor" : "Duruyor", ["program"] = StationState.KlorSummary(dp),
        };
    }

    /// <summary>The target/action pairs a device takes (as DemoEngine.Command), with the text for the event log.</summary>
    private static readonly Dictionary<string, string> Commands = new()
    {
        ["well_mode/set_otomatik_seviye"] = "otomatik (seviye) moda alındı",
        ["well_mode/set_otomatik_samandira"] = "otomatik (şamandıra) moda alındı",
        ["well_mode/set_manuel"] = "manuel moda alındı",
        ["inverter/inverter_ac"] = "pompa elle açıldı",
        ["inverter/inverter_kapat"] = "pompa elle kapatıldı",
        ["inverter/inverter_reset"] = "inverter reset gönderildi",
        ["boru/ac"] = "boru ısıtıcı açıldı",
        ["boru/kapat"] = "boru ısıtıcı kapatıldı",
        ["vana/ac"] = "vana açıldı",
        ["vana/kapat"] = "vana kapatıldı",
        ["dozaj/set_otomatik"] = "klor dozajı otomatiğe alındı",
        ["dozaj/set_manuel"] = "klor dozajı manuele alındı",
        ["dozaj/manuel_ac"] = "klor dozajı elle açıldı",
        ["dozaj/manuel_kapat"] = "klor dozajı elle kapatıldı",
    };

    private static IResult Control(Call c)
    {
        var d = c.St.Device(c.Me, Api.Int(c.Body, "deviceId") ?? 0);
        string target = c.Str("target"), action = c.Str("action");
        if (!Commands.TryGetValue(target + "/" + action, out var label) || (target is "vana" or "dozaj") != d.IsDepot)
            throw new Err("Bu cihaz için geçersiz komut.");
        // Opening and closing the pump by hand is open to every role; the rest changes settings.
        if (action is not ("inverter_ac" or "inverter_kapat") && !c.Me.Edit) throw new Err("Bu komut için yetkiniz yok.", 403);
        switch (target)
        {
            case "well_mode":
                d.Mode = action == "set_manuel" ? "manuel" : "otomatik";
                if (action != "set_manuel") d.AutoSource = action == "set_otomatik_samandira" ? "samandira" : "seviye";
                d.Pending = "";
                break;
            case "inverter":
                if (action == "inverter_reset") (d.Pending, d.PendingAt) = ("reset", DateTime.Now);
                else (d.Cmd, d.Pending) = (action == "inverter_ac" ? "ac" : "kapat", "");
                break;
            case "boru": d.Boru = action; break;
            case "vana": d.Vana = action; break;
            default:
                if (action.StartsWith("set_")) d.DozajMode = action[4..];
                else d.DozajManual = action["manuel_".Length..];
                break;
        }
        c.St.AddEvent(DateTime.Now, char.ToUpper(label[0], StationState.TR) + label[1..], $"{c.Me.Display}: {d.Name} — {label}", d, "diger", "Bilgi");
        return Api.Ok(new JsonObject { ["message"] = $"{d.Name}: {label}. Komut cihaza bir sonraki veri alışverişinde iletilir." });
    }

    /// <summary>Events of the devices this user sees (system events only for admin), newer than their last clear.</summary>
    private static IResult Events(Call c)
    {
        var now = DateTime.Now;
        var ids = c.St.Visible(c.Me).Select(d => d.Id).ToHashSet();
        var list = c.St.Events.Where(e => e.At > c.Me.ClearedAt && (e.DeviceId == 0 ? c.Me.Admin : ids.Contains(e.DeviceId)))
            .OrderByDescending(e => e.At).Take(c.QInt("limit") is > 0 and var l ? l : 120);
        return Api.Ok(new JsonObject
        {
            ["events"] = Api.Arr(list, e => new JsonObject
            {
                ["title"] = e.Title, ["message"] = e.Message, ["station"] = e.Station, ["status"] = e.Status, ["category"] = e.Category,
                ["timeRelative"] = StationState.Rel(now - e.At), ["timeFull"] = e.At.ToString("dd.MM.yyyy HH:mm", StationState.TR),
                ["deviceId"] = e.DeviceId, ["occurredAt"] = StationState.Iso(e.At),
            }),
        });
    }

    /// <summary>Pump hours, well litres and (depot) inflow of one day: a well pumps 9–17 h a day at its rate, a
    /// depot takes what its feeder wells pumped; today counts only the hours gone by, a unit that never reported nothing.</summary>
    private static (double WellL, double DepotL, int PumpSec) Day(StationState st, Device d, DateTime day)
    {
        if (d.IsDepot) return (0, st.Feeders.Sum(w => Day(st, w, day).WellL), 0);
        double vary = Math.Sin(day.DayOfYear * 7 + d.Id * 13) * 0.5 + 0.5;
        int sec = d.Online ? (int)Math.Min((9 + vary * 8) * 3600, (DateTime.Now - day).TotalSeconds) : 0;
        return (Math.Round(d.Profile * sec / 3.6, 1), 0, sec);
    }

    private static IResult Report(Call c)
    {
        var st = c.St;
        var devs = st.Visible(c.Me).ToList();
        int id = c.QInt("id");
        var d = devs.FirstOrDefault(x => x.Id == id) ?? (id == 0 ? devs.FirstOrDefault() : null) ?? throw new Err("Cihaz bulunamadı.", 404);
        var today = DateTime.Today;
        DateTime Date(string key, DateTime def) =>
            DateTime.TryParseExact(c.Q(key), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : def;
        var (to, maxFrom) = (Date("to", today), today.AddDays(-365));
        if (to > today) to = today;
        var from = Date("from", to.AddDays(-6));
        if (from < maxFrom) from = maxFrom;
        var rows = new JsonArray();
        double wellL = 0, depotL = 0, ppm = 0;
        int pump = 0;
        for (var day = to; day >= from; day = day.AddDays(-1))
        {
            var (wl, dl, sec) = Day(st, d, day);
            double dayPpm = 0.3 + (Math.Sin(day.DayOfYear * 3.1) * 0.5 + 0.5) * 0.3;
            (wellL, depotL, pump, ppm) = (wellL + wl, depotL + dl, pump + sec, ppm + dayPpm);
            rows.Add(new JsonObject
            {
                ["day"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["dayLabel"] = day.ToString("dd.MM.yyyy", StationState.TR),
                ["wellL"] = wl, ["depotL"] = dl, ["totalL"] = wl + dl, ["pumpSec"] = sec, ["pumpLabel"] = StationState.Sure(sec),
                ["klorEmptyLabel"] = "—", ["ppmLabel"] = d.IsDepot ? StationState.N(dayPpm, 2) + " ppm" : "—",
            });
        }
        int days = rows.Count;
        JsonObject Ref(Device x) => new() { ["id"] = x.Id, ["name"] = x.Name, ["code"] = x.Code };
        return Api.Ok(new JsonObject
        {
            ["device"] = Ref(d), ["devices"] = Api.Arr(devs, Ref),
            ["from"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["to"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["today"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["maxFrom"] = maxFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["hasPpm"] = d.IsDepot,
            ["summary"] = new JsonObject
            {
                ["days"] = days, ["wellL"] = wellL, ["depotL"] = depotL, ["totalL"] = wellL + depotL,
                ["avgDailyL"] = days > 0 ? Math.Round((wellL + depotL) / days, 1) : 0, ["pumpLabel"] = StationState.Sure(pump),
                ["ppmAvg"] = d.IsDepot && days > 0 ? Math.Round(ppm / days, 2) : null,
            },
            ["rows"] = rows,
        });
    }

    /// <summary>The signed-in user's own account: GET shows it, POST changes the profile or the password.</summary>
    private static IResult Hesap(Call c)
    {
        var u = c.Me;
        if (!c.Post) return Api.Ok(new JsonObject { ["user"] = c.St.UserJson(u, true), ["passwordMin"] = StationState.PasswordMin });
        string message;
        switch (c.Action)
        {
            case "profile":
                u.Display = c.Str("displayName") is { Length: > 0 } n ? n : throw new Err("Ad soyad boş olamaz.");
                u.Phone = c.Str("phone");
                message = "Bilgileriniz kaydedildi.";
                break;
            case "password":
                if (Api.Str(c.Body, "current") != u.Password) throw new Err("Mevcut şifre hatalı.");
                u.Password = StationState.CheckPassword(Api.Str(c.Body, "password"));
                message = "Şifreniz değiştirildi.";
                break;
            default: throw new Err("Bilinmeyen işlem.");
        }
        return Api.Ok(new JsonObject { ["message"] = message });
    }
}
