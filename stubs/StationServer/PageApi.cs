/*
 * Stand-in for the station server: the endpoints that the client's pages call themselves (device list,
 * device parameters, users, avatars, support tickets, device registration, clearing the event view).
 * GETs read the in-memory state, POSTs change it after checking the values and the user's rights, so
 * the next GET shows the change. Only admin manages users and devices; a muhtar sees and changes
 * less, as the perms flags tell the pages.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace Obdavel.Scada.Stubs.Station;

internal static class PageApi
{
    public static void Map(WebApplication app, StationState st)
    {
        app.Map(st, "devices.php", c => Api.Ok(new JsonObject { ["devices"] = Api.Arr(c.St.Visible(c.Me), Ref) }));
        app.Map(st, "parametreler.php", Params);
        app.Map(st, "kullanicilar.php", Users);
        app.Map(st, "avatar.php", Avatar);
        app.Map(st, "support.php", Support);
        // A ticket carries up to 5 files of 8 MB as base64 (about 56 MB), above Kestrel's 30 MB default.
        app.Use((ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api/mobile/support.php") && ctx.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } f)
                f.MaxRequestBodySize = 64 << 20;
            return next(ctx);
        });
        app.Map(st, "cihaz-ekle.php", DeviceAdd);
        app.Map(st, "events-clear.php", c =>
        {
            c.Me.ClearedAt = DateTime.Now;   // the records stay; only this user's view starts after now
            return Api.Ok(new JsonObject());
        });
    }

    private static JsonObject Ref(Device d) => new() { ["id"] = d.Id, ["name"] = d.Name, ["code"] = d.Code };

    private static void Need(bool ok)
    {
        if (!ok) throw new Err("Bu ayar bu cihazda yok.");
    }

    private static int Range(JsonNode? n, string key, int min, int max) =>
        Api.Int(n, key) is int v && v >= min && v <= max ? v : throw new Err($"Değer {min}–{max} arasında olmalı ({key}).");

    private static string Hm(JsonNode? n, string key) =>
        TimeSpan.TryParseExact(Api.Str(n, key).Trim(), [@"hh\:mm", @"h\:mm"], CultureInfo.InvariantCulture, out var t) && t < TimeSpan.FromDays(1)
            ? t.ToString(@"hh\:mm") : throw new Err("Saatleri SS:DD biçiminde girin (ör. 06:00).");

    private static byte[] Bytes(string base64, int max)
    {
        try
        {
            var b = Convert.FromBase64String(base64);
            return b.Length is > 0 && b.Length <= max ? b : throw new Err($"Dosya boş ya da {max >> 20} MB'tan büyük.");
        }
        catch (FormatException) { throw new Err("Dosya verisi geçersiz."); }
    }

    // ------------------------------------------------------------ parametreler.php

    private static readonly Dictionary<string, string> CalLabels = new() { ["idle"] = "Hazır", ["pending"] = "Cihaz bekleniyor", ["success"] = "Tamamlandı" };

    private static IResult Params(Call c)
    {
        var d = c.St.Device(c.Me, c.Post ? Api.Int(c.Body, "id") ?? 0 : c.QInt("id"));
        var message = "";
        if (c.Post)
        {
            if (!(c.Action == "konum" ? c.Me.Admin : c.Me.Edit)) throw new Err("Bu ayarı değiştirme yetkiniz yok.", 403);
            message = SaveParam(c, d);
        }
        var o = ParamPage(c, d);
        if (c.Q("tree") == "1") o["tree"] = c.St.TreeJson();
        if (c.Post) o["message"] = message;
        return Api.Ok(o);
    }

    private static JsonObject ParamPage(Call c, Device d)
    {
        var st = c.St;
        var flow = new JsonObject
        {
            ["per100"] = d.Per100, ["konfigId"] = d.Konfig, ["totalLabel"] = StationState.Litre(d.TotalL),
            ["summary"] = d.Per100 is { } p ? $"100 pulse = {StationState.N(p, 2)} L" : "Kalibrasyon yapılmadı",
        };
        var o = new JsonObject
        {
            ["perms"] = new JsonObject { ["edit"] = c.Me.Edit, ["editLocation"] = c.Me.Admin },
            ["device"] = new JsonObject { ["name"] = d.Name, ["code"] = d.Code, ["rol"] = d.Rol, ["location"] = st.Location(d),
                ["province"] = d.Province, ["district"] = d.District, ["settlement"] = d.Settlement },
        };
        if (!d.IsDepot)
        {
            var (level, ready, note) = st.SeviyeOf(d);
            o["kuyu"] = new JsonObject
            {
                ["pompalar"] = new JsonArray(new JsonObject { ["pompa"] = 1, ["ad"] = d.Name, ["mod"] = d.Mode, ["startPct"] = d.StartPct, ["stopPct"] = d.StopPct }),
                ["depoSeviye"] = level, ["seviyeHazir"] = ready, ["seviyeNot"] = note,
                ["summary"] = $"Depo %{d.StartPct} altına inince açılır, %{d.StopPct} olunca kapanır"
                    + (d.AllowOn ? $" · yalnız {d.AllowFrom}–{d.AllowTo} arası" : "") + (d.ForbidOn ? $" · {d.ForbidFrom}–{d.ForbidTo} arası çalışmaz" : ""),
                ["allowEnabled"] = d.AllowOn, ["allowFrom"] = d.AllowFrom, ["allowTo"] = d.AllowTo,
                ["forbidEnabled"] = d.ForbidOn, ["forbidFrom"] = d.ForbidFrom, ["forbidTo"] = d.ForbidTo,
            };
            o["debimetre"] = new JsonObject { ["well"] = flow };
            return o;
        }
        (flow["index"], flow["name"]) = (0, d.Name);
        o["debimetre"] = new JsonObject { ["depots"] = new JsonArray(flow) };
        o["klor"] = new JsonObject
        {
            ["summary"] = StationState.KlorSummary(d), ["master"] = d.KlorMaster, ["mode"] = d.KlorMode,
            ["pulses"] = d.Pulses, ["pulseSec"] = d.PulseSec, ["waitSec"] = d.WaitSec,
            ["kuyular"] = Api.Arr(st.Feeders, w =>
            {
                var (aktif, katsayi) = d.KlorKuyu.GetValueOrDefault(w.Id, (Aktif: true, Katsayi: 1.0));
                return new JsonObject { ["anahtar"] = "kuyu-" + w.Id, ["ad"] = w.Name, ["aktif"] = aktif, ["katsayi"] = katsayi,
                    ["calisiyor"] = w.Online ? w.Running : null };
            }),
            ["slots"] = Api.Arr(d.Slots, s => new JsonObject { ["title"] = s.Title, ["enabled"] = s.Enabled, ["from"] = s.From, ["to"] = s.To,
                ["workSec"] = s.WorkSec, ["restMin"] = s.RestMin }),
        };
        o["kalibrasyon"] = new JsonObject
        {
            ["depots"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["name"] = d.Name, ["status"] = d.CalStatus, ["statusLabel"] = CalLabels[d.CalStatus],
                ["levelLabel"] = d.EmptyAdc is null ? "—" : "%" + Math.Round(d.Level), ["levelAdc"] = StationState.Adc(d),
                ["pointPct"] = d.PointPct, ["message"] = d.CalMessage,
            }),
        };
        return o;
    }

    private static string SaveParam(Call c, Device d)
    {
        var b = c.Body;
        switch (c.Action)
        {
            case "esik":
                Need(!d.IsDepot);
                int start = Api.Int(b, "startPct") ?? 0, stop = Api.Int(b, "stopPct") ?? 0;
                if (start < 1 || stop > 100 || start >= stop) throw new Err("Açılış seviyesi kapanış seviyesinden küçük olmalı (%1–%100).");
                (d.StartPct, d.StopPct) = (start, stop);
                return $"Seviyeler kaydedildi: açılış %{start}, kapanış %{stop}.";
            case "kuyu":
                Need(!d.IsDepot);
                (d.AllowFrom, d.AllowTo, d.ForbidFrom, d.ForbidTo) = (Hm(b, "allowFrom"), Hm(b, "allowTo"), Hm(b, "forbidFrom"), Hm(b, "forbidTo"));
                (d.AllowOn, d.ForbidOn) = (Api.Bool(b, "allowEnabled"), Api.Bool(b, "forbidEnabled"));
                return "Çalışma saatleri kaydedildi.";
            case "klor_kuyular":
                Need(d.IsDepot);
                var rows = Api.List(b, "kuyular").Select(k => (
                    Well: c.St.Feeders.FirstOrDefault(w => "kuyu-" + w.Id == Api.Str(k, "anahtar")) ?? throw new Err("Bu depoya basan böyle bir kuyu yok."),
                    Aktif: Api.Bool(k, "aktif"),
                    Katsayi: Api.Num(k, "katsayi") is double x && x >= 0.1 && x <= 5 ? x : throw new Err("Doz katsayısı 0,1 ile 5 arasında olmalı."))).ToList();
                foreach (var r in rows) d.KlorKuyu[r.Well.Id] = (r.Aktif, r.Katsayi);
                return "Kuyu ayarları kaydedildi.";
            case "klor":
                Need(d.IsDepot);
                var mode = Api.Str(b, "mode");
                if (mode is not ("debimetre" or "zamanli" or "pompa_bagli")) throw new Err("Bilinmeyen program tipi.");
                var slots = Api.List(b, "slots").Select(x => new Slot(Api.Str(x, "title").Trim(), Api.Bool(x, "enabled"), Hm(x, "from"), Hm(x, "to"),
                    Range(x, "workSec", 1, 600), Range(x, "restMin", 0, 999))).ToList();
                if (slots.Count is 0 or > 12) throw new Err("1 ile 12 arasında zaman dilimi olmalı.");
                (d.Pulses, d.PulseSec, d.WaitSec) = (Range(b, "pulses", 1, 9999), Range(b, "pulseSec", 1, 600), Range(b, "waitSec", 1, 3600));
                (d.KlorMaster, d.KlorMode, d.Slots) = (Api.Bool(b, "master"), mode, slots);
                return "Klor programı kaydedildi.";
            case "debimetre":
                // A depot takes its depots[] entry (index 0), a well the wellLitre value; blank means unchanged.
                var text = d.IsDepot ? Api.List(b, "depots").Where(x => Api.Int(x, "index") == 0).Select(x => Api.Str(x, "litre")).FirstOrDefault() ?? ""
                    : Api.Str(b, "wellLitre");
                if (text == "") throw new Err("En az bir debimetre için litre değeri girin (100 pulse = ? L).");
                d.Per100 = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var l) && l > 0 && l < 100000
                    ? l : throw new Err("Litre değeri geçersiz.");
                d.Konfig++;
                return "Debimetre kalibrasyonu kaydedildi.";
            case "debimetre_reset":
                Need((Api.Str(b, "target") == "well") != d.IsDepot);
                d.TotalL = 0;
                return "Toplam sayaç sıfırlandı.";
            case "kalibrasyon":
                Need(d.IsDepot);
                string cal = Api.Str(b, "mode");
                int known = Api.Int(b, "knownPct") ?? 0;
                if (d.CalStatus == "pending") throw new Err("Önceki kalibrasyon henüz tamamlanmadı.");
                if (cal is not ("empty" or "point" or "empty_4ma" or "point2" or "ters_4_20")) throw new Err("Bilinmeyen kalibrasyon tipi.");
                if (cal is "point" or "point2" && known is < 1 or > 99) throw new Err("Referans doluluk %1–%99 arasında olmalıdır.");
                if (cal == "point" && d.EmptyAdc is null) throw new Err("Önce boş kalibrasyonu yapın (Boşken veya 4 mA).");
                if (cal == "point2" && (d.PointPct is not int first || Math.Abs(first - known) < 10))
                    throw new Err("İkinci nokta ilk doluluk kaydından en az %10 farklı olmalı.");
                (d.CalStatus, d.CalMode, d.CalKnown, d.CalAt, d.CalMessage) = ("pending", cal, known, DateTime.Now, "Komut cihaza iletildi; ölçüm bekleniyor.");
                return "Kalibrasyon komutu gönderildi.";
            case "konum":
                string prov = Api.Str(b, "province"), dist = Api.Str(b, "district"), sett = Api.Str(b, "settlement");
                c.St.CheckPlace(3, prov, dist, sett);
                (d.Province, d.District, d.Settlement) = (prov, dist, sett);
                return "Konum kaydedildi: " + c.St.Location(d);
            default:
                throw new Err("Bilinmeyen işlem.");
        }
    }

    // ------------------------------------------------------------ kullanicilar.php

    private static IResult Users(Call c)
    {
        var st = c.St;
        if (!c.Me.Admin) throw new Err("Kullanıcı yönetimi yetkiniz yok.", 403);
        if (c.Post)
        {
            var (id, message) = SaveUser(c);
            return Api.Ok(new JsonObject { ["id"] = id, ["message"] = message });
        }
        return Api.Ok(new JsonObject
        {
            ["passwordMin"] = StationState.PasswordMin,
            ["users"] = Api.Arr(st.Users, u =>
            {
                var o = st.UserJson(u, true);
                o["scopeLine"] = u.Admin ? "Tüm istasyonlar" : st.Scope(u.Province, u.District, u.Settlement)
                    + (u.Role == "muhtar" ? $" · {u.DeviceIds.Count} istasyon" : "");
                o["roleDescription"] = u.Admin ? "Tüm istasyonlar, kullanıcılar ve cihazlar üzerinde tam yetki." : StationState.Roles.First(r => r.Key == u.Role).Desc;
                o["active"] = u.Active;
                o["createdAt"] = StationState.Iso(u.CreatedAt);
                o["createdRel"] = StationState.Rel(DateTime.Now - u.CreatedAt);
                o["deviceIds"] = Api.Arr(u.DeviceIds, i => i);
                (o["provinceKey"], o["districtKey"], o["settlement"]) = (u.Province, u.District, u.Settlement);
                return o;
            }),
            ["devices"] = Api.Arr(st.Devices, d => new JsonObject { ["id"] = d.Id, ["name"] = d.Name, ["code"] = d.Code,
                ["location"] = st.Location(d), ["district"] = d.District, ["settlement"] = d.Settlement }),
            ["roles"] = Api.Arr(StationState.Roles, r => new JsonObject { ["key"] = r.Key, ["label"] = r.Label, ["description"] = r.Desc }),
            ["tree"] = st.TreeJson(),
        });
    }

    private static (int Id, string Message) SaveUser(Call c)
    {
        var st = c.St;
        var b = c.Body;
        var u = c.Action == "create" ? null : st.Users.FirstOrDefault(x => x.Id == (Api.Int(b, "id") ?? 0)) ?? throw new Err("Kullanıcı bulunamadı.", 404);
        switch (c.Action)
        {
            case "reset_password":
                u!.Password = StationState.CheckPassword(Api.Str(b, "password"));
                return (u.Id, "Şifre sıfırlandı.");
            case "activate" or "deactivate":
                if (u == c.Me) throw new Err("Kendi hesabınızı pasifleştiremezsiniz.");
                u!.Active = c.Action == "activate";
                return (u.Id, u.Active ? "Kullanıcı aktifleştirildi." : "Kullanıcı pasifleştirildi; giriş yapamaz.");
            case "create" or "update":
                string role = c.Str("role"), prov = c.Str("provinceKey"), dist = c.Str("districtKey"), sett = c.Str("settlement"), display = c.Str("displayName");
                if (display == "") throw new Err("Ad soyad zorunludur.");
                if (!StationState.Roles.Any(r => r.Key == role) && role != u?.Role) throw new Err("Geçersiz rol.");
                if (role != "admin") st.CheckPlace(role switch { "il" => 1, "ilce" => 2, _ => 3 }, prov, dist, sett);
                var ids = Api.List(b, "deviceIds").Select(x => x?.GetValue<int>() ?? 0).Distinct().ToList();
                if (ids.Any(i => st.Devices.All(d => d.Id != i))) throw new Err("Bilinmeyen istasyon.");
                if (u is null)
                {
                    var name = c.Str("username");
                    if (!Regex.IsMatch(name, "^[a-zA-Z0-9._-]{3,64}$")) throw new Err("Kullanıcı adı uygun değil (3–64 harf, rakam, nokta, tire).");
                    if (st.Users.Any(x => x.Username.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new Err("Bu kullanıcı adı kullanılıyor.");
                    u = new User { Id = st.NextId(), Username = name, Password = StationState.CheckPassword(Api.Str(b, "password")), CreatedAt = DateTime.Now };
                    st.Users.Add(u);
                }
                (u.Display, u.Phone, u.Role) = (display, c.Str("phone"), role);
                (u.Province, u.District, u.Settlement, u.DeviceIds) = (prov, dist, sett, role == "muhtar" ? ids : []);
                return (u.Id, c.Action == "create" ? "Kullanıcı oluşturuldu." : "Değişiklikler kaydedildi.");
            default:
                throw new Err("Bilinmeyen işlem.");
        }
    }

    // ------------------------------------------------------------ avatar.php

    private static IResult Avatar(Call c)
    {
        int id = c.Post ? Api.Int(c.Body, "id") ?? 0 : c.QInt("id");
        var u = c.St.Users.FirstOrDefault(x => x.Id == id) ?? throw new Err("Kullanıcı bulunamadı.", 404);
        if (!c.Post) return u.Photo is { } img ? Results.Bytes(img, img is [0x89, 0x50, ..] ? "image/png" : "image/jpeg") : throw new Err("Fotoğraf yok.", 404);
        if (u != c.Me && !c.Me.Admin) throw new Err("Bu kullanıcının fotoğrafını değiştiremezsiniz.", 403);
        if (c.Action == "delete")
        {
            (u.Photo, u.Avatar) = (null, 0);
            return Api.Ok(new JsonObject());
        }
        // A new version number each time, never reused, so the client's (id, version) cache never shows an old photo.
        (u.Photo, u.Avatar) = (Bytes(Api.Str(c.Body, "data"), 2 << 20), c.St.NextId());
        return Api.Ok(new JsonObject { ["avatar"] = u.Avatar });
    }

    // ------------------------------------------------------------ support.php

    private static readonly (string Key, string Label)[]
        Statuses = [("acik", "Açık"), ("inceleniyor", "İnceleniyor"), ("yanit_bekliyor", "Yanıt bekleniyor"), ("cozuldu", "Çözüldü"), ("kapali", "Kapalı")],
        Categories = [("ariza", "Arıza"), ("istek", "İstek / öneri"), ("hesap", "Hesap / yetki"), ("diger", "Diğer")],
        Priorities = [("dusuk", "Düşük"), ("normal", "Normal"), ("yuksek", "Yüksek"), ("acil", "Acil")],
        Contacts = [("telefon", "Telefon"), ("eposta", "E-posta"), ("whatsapp", "WhatsApp")];

    private static readonly string[] ContactKeys =
        ["contactName", "contactPhone", "contactEmail", "contactProvince", "contactDistrict", "contactVillage", "contactAddress", "preferredContact"];

    private static JsonObject Dict((string Key, string Label)[] xs) => new(xs.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Label)));
    private static string Label((string Key, string Label)[] xs, string key) => xs.FirstOrDefault(x => x.Key == key).Label ?? key;
    private static string Pick((string Key, string Label)[] xs, string key) => xs.Any(x => x.Key == key) ? key : throw new Err("Geçersiz seçim: " + key);

    private static string TicketNo(Ticket t) => $"DS-{t.CreatedAt:yyyy}-{t.Id:0000}";

    private static JsonObject TicketRow(StationState st, Ticket t) => new()
    {
        ["id"] = t.Id, ["ticketNo"] = TicketNo(t), ["status"] = t.Status, ["statusLabel"] = Label(Statuses, t.Status),
        ["subject"] = t.Subject, ["priority"] = t.Priority, ["priorityLabel"] = Label(Priorities, t.Priority),
        ["categoryLabel"] = Label(Categories, t.Category), ["contactName"] = t.Contact["contactName"],
        ["deviceName"] = st.Devices.FirstOrDefault(d => d.Id == t.DeviceId)?.Name ?? "", ["createdAt"] = StationState.Iso(t.CreatedAt),
    };

    /// <summary>Checks every attached file before any is stored; all of them are listed under the ticket.</summary>
    private static void AddFiles(Call c, Ticket t)
    {
        var files = Api.List(c.Body, "images").Select(x => new Attachment(0, t.Id, Api.Str(x, "name", "dosya"),
            Api.Str(x, "mime", "application/octet-stream"), Bytes(Api.Str(x, "data"), 8 << 20))).ToList();
        if (files.Count > 5) throw new Err("En fazla 5 dosya eklenebilir.");
        c.St.Files.AddRange(files.Select(f => f with { Id = c.St.NextId() }));
    }

    /// <summary>Admin sees and manages every ticket; other users open tickets and see their own.</summary>
    private static IResult Support(Call c)
    {
        var st = c.St;
        var me = c.Me;
        var now = DateTime.Now;
        var mine = st.Tickets.Where(t => me.Admin || t.OwnerId == me.Id).ToList();
        Ticket Find(int id) => mine.FirstOrDefault(t => t.Id == id) ?? throw new Err("Talep bulunamadı.", 404);
        switch (c.Action)
        {
            case "meta":
                var prov = st.Tree.GetValueOrDefault(me.Province);
                return Api.Ok(new JsonObject
                {
                    ["statuses"] = Dict(Statuses), ["categories"] = Dict(Categories), ["priorities"] = Dict(Priorities),
                    ["preferredContacts"] = Dict(Contacts), ["canManage"] = me.Admin,
                    ["defaults"] = new JsonObject
                    {
                        ["contact_name"] = me.Display, ["contact_phone"] = me.Phone, ["contact_email"] = "",
                        ["contact_province"] = prov?.Label ?? "", ["contact_district"] = prov?.Districts.GetValueOrDefault(me.District)?.Label ?? "",
                        ["contact_village"] = me.Settlement, ["contact_address"] = "", ["preferred_contact"] = "telefon",
                    },
                });
            case "list":
                var status = c.Q("status");
                var stats = new JsonObject { ["toplam"] = mine.Count };
                foreach (var (key, _) in Statuses.Take(4)) stats[key] = mine.Count(t => t.Status == key);
                return Api.Ok(new JsonObject
                {
                    ["stats"] = stats,
                    ["tickets"] = Api.Arr(mine.Where(t => status is "" or "all" || t.Status == status).OrderByDescending(t => t.CreatedAt), t => TicketRow(st, t)),
                });
            case "get":
                var tk = Find(c.QInt("id"));
                var o = TicketRow(st, tk);
                var owner = st.Users.First(u => u.Id == tk.OwnerId);
                foreach (var k in ContactKeys) o[k] = tk.Contact[k];
                (o["updatedAt"], o["body"], o["contactUsername"], o["contactRole"]) = (StationState.Iso(tk.UpdatedAt), tk.Body, owner.Username, StationState.RoleLabel(owner.Role));
                return Api.Ok(new JsonObject
                {
                    ["ticket"] = o, ["canManage"] = me.Admin,
                    ["files"] = Api.Arr(st.Files.Where(f => f.TicketId == tk.Id), f => new JsonObject { ["id"] = f.Id, ["name"] = f.Name, ["size"] = f.Data.Length, ["mime"] = f.Mime }),
                    ["replies"] = Api.Arr(tk.Replies, r => new JsonObject { ["isStaff"] = r.IsStaff, ["author"] = r.Author, ["createdAt"] = StationState.Iso(r.At), ["message"] = r.Message }),
                });
            case "file":
                var file = st.Files.FirstOrDefault(f => f.Id == c.QInt("id") && mine.Any(t => t.Id == f.TicketId)) ?? throw new Err("Dosya bulunamadı.", 404);
                return Results.Bytes(file.Data, file.Mime, file.Name);
            case "create":
                string subject = c.Str("subject"), body = c.Str("body");
                if (subject.Length < 5 || body.Length < 20) throw new Err("Konu en az 5, açıklama en az 20 karakter olmalıdır.");
                if (c.Str("contactName") == "" || c.Str("contactPhone") == "") throw new Err("Ad soyad ve telefon zorunludur.");
                var device = Api.Int(c.Body, "deviceId") is int did ? st.Device(me, did) : null;
                var nt = new Ticket { Id = st.NextId(), OwnerId = me.Id, DeviceId = device?.Id, Subject = subject, Body = body, CreatedAt = now, UpdatedAt = now,
                    Category = Pick(Categories, c.Str("category")), Priority = Pick(Priorities, c.Str("priority")) };
                foreach (var k in ContactKeys) nt.Contact[k] = c.Str(k);
                AddFiles(c, nt);
                st.Tickets.Add(nt);
                return Api.Ok(new JsonObject { ["id"] = nt.Id, ["ticketNo"] = TicketNo(nt) });
            case "reply":
                var rt = Find(Api.Int(c.Body, "id") ?? 0);
                if (rt.Status == "kapali") throw new Err("Talep kapalı — yanıt yazılamaz.");
                if (c.Str("message") == "" && !Api.List(c.Body, "images").Any()) throw new Err("Bir mesaj yazın veya dosya ekleyin.");
                AddFiles(c, rt);
                bool staff = me.Admin && Api.Bool(c.Body, "asStaff");
                rt.Replies.Add(new Reply(staff, me.Display, now, c.Str("message")));
                // A staff answer waits for the user; the user's answer puts the ticket back under review.
                rt.Status = staff ? "yanit_bekliyor" : rt.Status == "yanit_bekliyor" ? "inceleniyor" : rt.Status;
                rt.UpdatedAt = now;
                return Api.Ok(new JsonObject());
            case "status":
                if (!me.Admin) throw new Err("Durum değiştirme yetkiniz yok.", 403);
                var sk = Find(Api.Int(c.Body, "id") ?? 0);
                sk.Status = Pick(Statuses, c.Str("status"));
                if (c.Str("adminNote") is { Length: > 0 } note) sk.Replies.Add(new Reply(true, me.Display, now, note));
                sk.UpdatedAt = now;
                return Api.Ok(new JsonObject());
            default:
                throw new Err("Bilinmeyen işlem.");
        }
    }

    // ------------------------------------------------------------ cihaz-ekle.php

    private static IResult DeviceAdd(Call c)
    {
        var st = c.St;
        if (!c.Me.Admin) throw new Err("Cihaz ekleme yetkiniz yok.", 403);
        switch (c.Post ? c.Action : "")
        {
            case "":
                return Api.Ok(new JsonObject { ["tree"] = st.TreeJson() });
            case "create":
                string code = c.Str("code").ToUpperInvariant(), name = c.Str("name"), prov = c.Str("province"), dist = c.Str("district"), sett = c.Str("settlement");
                if (!Regex.IsMatch(code, "^[A-Z0-9-]{3,24}$") || name == "") throw new Err("İstasyon kimliği (harf, rakam, tire) ve adı zorunludur.");
                if (st.Devices.Any(d => d.Code == code)) throw new Err("Bu istasyon kimliği zaten kayıtlı.");
                st.CheckPlace(3, prov, dist, sett);
                // A new well has sent no data yet, so it is listed offline until its unit reports in.
                var dev = new Device { Id = st.NextId(), Code = code, Name = name, Province = prov, District = dist, Settlement = sett,
                    Online = false, AnaDepo = false, Hedef = sett + " deposu" };
                st.Devices.Add(dev);
                st.AddEvent(DateTime.Now, "Cihaz eklendi", $"{c.Me.Display}: {name} ({code}) kaydedildi", dev, "diger", "Bilgi");
                return Api.Ok(new JsonObject { ["deviceId"] = dev.Id });
            case "location_add":
                var (key, label) = st.AddLocation(c.Str("kind"), c.Str("name"), c.Str("province"), c.Str("district"));
                return Api.Ok(new JsonObject { ["tree"] = st.TreeJson(), ["key"] = key, ["label"] = label });
            default:
                throw new Err("Bilinmeyen işlem.");
        }
    }
}
