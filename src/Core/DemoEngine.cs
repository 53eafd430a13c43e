/*
 * Generates simulated readings for one tank and five wells from the clock alone, so no real device
 * is involved. Every reading is a sine wave of seconds since the Unix epoch, which means the same
 * instant always gives the same values. Per-slot control state in a dictionary is the only thing
 * that persists between calls. Command writes to that state, and Apply and Snapshot read it back.
 * CreateSistem builds the slots and fills them once; Apply refreshes them; Snapshot then reads the
 * refreshed slot values, so Apply needs to run first for current numbers. Events and Report return
 * fixed or date-derived data that does not depend on the control state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdavel.Scada.Core;

/// <summary>
/// Tanıtım modu motoru. Sahte kuyular gerçek cihazlarmış gibi davranır: sinüs dalgalı gerçekçi
/// değerler, zaman içinde run/stop döngüsü, manuel komutlar ve panele yazan olay geçmişi.
/// </summary>
public sealed class DemoEngine
{
    /// <summary>(debi m³/sa, kuyu seviyesi%, doluma gider mi)</summary>
    private static readonly (double debi, double hedef, bool doluma)[] Profil =
    [
        (42, 64, false), (38, 56, false), (45, 71, false), (36, 82, true), (40, 49, false)
    ];

    /// <summary>
    /// Mutable command state for one slot, holding the values the UI sent back through Command; a
    /// new instance starts in automatic level mode with the pipe heater closed and the valve open.
    /// </summary>
    private sealed class Ctl
    {
        public string Mode = "otomatik";
        public string AutoSource = "seviye";
        public string ManualCmd = "kapat";
        public string Boru = "kapat";
        public string Vana = "ac";
        public string DozajMode = "otomatik";
        public string DozajManual = "kapat";
        /// <summary>
        /// Holds a one-shot command, and only "reset" is ever stored here; an empty string means
        /// nothing is pending.
        /// </summary>
        public string Pending = "";
    }

    /// <summary>
    /// Keyed by well index, with -1 used for the depot; an entry is created only when first asked
    /// for.
    /// </summary>
    private readonly Dictionary<int, Ctl> ctl = new();

    /// <summary>
    /// Returns the existing state or stores a fresh default, so a slot that has never been
    /// commanded behaves as automatic.
    /// </summary>
    private Ctl C(int slot)
    {
        if (!ctl.TryGetValue(slot, out var c)) ctl[slot] = c = new Ctl();
        return c;
    }

    /// <summary>
    /// The shared time base for every waveform; converting to UTC first keeps the values the same
    /// whichever time zone the caller uses.
    /// </summary>
    private static double T(DateTime now) => (now.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>Demo sistemi: bir ana depo ve beş kuyu.
    /// Demo depo için gerçekçi bir cihaz kodu/etiketi verilir (ekran başlıkları bunu gösterir).</summary>
    public SistemData CreateSistem()
    {
        // The depot is marked Demo, so Apply will overwrite its readings.
        SistemData d = new()
        {
            Demo = true,
            Depo = new DepoSlot { Ad = "Ana Depo", Istasyon = "AKT-009", Demo = true, Tanimli = true, Online = true }
        };
        // Station codes are numbered from 4 upward with three digits, so the wells are AKT-004 to
        // AKT-008; only the first two wells feed the main depot.
        for (int i = 0; i < 5; i++)
        {
            d.Kuyular.Add(new KuyuSlot
            {
                N = i + 1,
                Ad = "Kuyu " + (i + 1),
                Istasyon = "AKT-" + (4 + i).ToString("000"),
                Demo = true, Tanimli = true, Online = true,
                AnaDepo = i < 2, Hedef = "Bağlı depo"
            });
        }
        // Fills in readings right away so the first screen shows values rather than empty slots.
        Apply(d, DateTime.Now);
        return d;
    }

    /// <summary>Çalışma tetikleme: manuel = kullanıcı komutu; otomatik = profile göre sürekli ya da 3 dakikalık döngüyle.</summary>
    private bool Runs(int i, double t)
    {
        // In manual mode the stored command decides alone and the profile is ignored.
        Ctl c = C(i);
        if (c.Mode == "manuel") return c.ManualCmd == "ac";
        // Wells without the filling flag always run in automatic mode. Filling wells alternate in
        // three-minute halves: t=400 gives floor 2, which is even, so the well runs; t=200 gives
        // floor 1, so it stops.
        return !Profil[i % Profil.Length].doluma || Math.Floor(t / 180) % 2 == 0;
    }

    /// <summary>Zamanın o anı için sistemdeki tüm demo slotların ölçümlerini yazar.</summary>
    public void Apply(SistemData d, DateTime now)
    {
        double t = T(now);
        string s = now.ToString("dd.MM.yyyy HH:mm:ss", Fmt.TR);

        for (int i = 0; i < d.Kuyular.Count; i++)
        {
            KuyuSlot sl = d.Kuyular[i];
            // Slots not flagged as Demo are left untouched.
            if (!sl.Demo) continue;
            (double debi, double hedef, _) = Profil[i % Profil.Length];
            // The loop index is used as the control key, and it matches the slot index that
            // Command receives.
            bool calisiyor = Runs(i, t);
            // While running, frequency swings between 47.8 and 49.4 Hz; a stopped well reads 0.
            double hz = calisiyor ? (48.6 + Math.Sin(t / 7 + i) * 0.8) : 0;
            sl.Online = true; sl.Tanimli = true; sl.Calisiyor = calisiyor;
            sl.Mod = C(i).Mode; sl.AcEsik = 40; sl.KapatEsik = 90;
            sl.Ariza = false; sl.AcilStop = false; sl.ElektrikYok = false; sl.KapiAcik = false;
            sl.Hz = hz;
            // Flow scales with frequency. For profile 42 at 48.6 Hz it is 42*48.6/50=40.8 m³/h,
            // plus or minus 0.4.
            sl.Debi = calisiyor ? debi * hz / 50 + Math.Sin(t / 5 + i * 2) * 0.4 : 0;
            sl.Akim = calisiyor ? (8 + 15 * hz / 50 + Math.Sin(t / 3 + i) * 0.3) : 0;
            // The well level moves about 6 points either side of the profile target, whether or
            // not the pump runs.
            sl.Seviye = hedef + Math.Sin(t / 40 + i) * 6;
            sl.SonVeri = s;
        }

        DepoSlot dp = d.Depo;
        if (dp.Demo)
        {
            // Depot outflow exists only while the valve state is exactly "ac".
            bool cikis = C(-1).Vana == "ac";
            dp.Online = true; dp.Tanimli = true;
            dp.Seviye = 72 + Math.Sin(t / 60) * 8;
            dp.CikisLitre = cikis ? 165 + Math.Sin(t / 9) * 25 : 0;
            // Both totalizers grow with t modulo 864000 s, so they drop back to their base every
            // ten days.
            dp.ToplamLitre = 1_200_000 + (t % 864000) * 0.5;
            dp.CikisDebi = 7.8 + Math.Sin(t / 11) * 0.9;
            dp.ToplamM3 = 21304 + (t % 864000) / 460.0;
            dp.KlorBitti = false; dp.KapiAcik = false;
            dp.SonVeri = s;
        }
    }

    /// <summary>Tek bir slotun cihaz anlık görüntüsü.</summary>
    public DeviceSnapshot Snapshot(SistemData? d, DeviceRef r, DateTime now)
    {
        double t = T(now);
        string s = now.ToString("dd.MM.yyyy HH:mm:ss", Fmt.TR);
        DeviceSnapshot snap = new()
        {
            IsDemo = true,
            Perms = Perms.All,
            Zaman = now.ToString("HH:mm:ss")
        };

        CanliData k = snap.Live;
        k.Connected = true;
        k.ConnLabel = "Çevrimiçi";
        k.ElektrikKnown = true;
        k.ElektrikLabel = "Var";

        if (r.IsDepot)
        {
            // With no system data, an empty depot slot is used and the level falls back to 72.
            DepoSlot dp = d?.Depo ?? new DepoSlot();
            Ctl cp = C(-1);
            snap.Device = new DeviceInfo { Name = dp.Ad, Code = dp.Istasyon, Location = "Örnek İl / Merkez", HasWell = false, HasDepot = true };
            double seviye = dp.Seviye ?? 72;
            k.Tank = seviye;
            k.TankKnown = true;
            k.TankLabel = "%" + Math.Round(seviye);
            k.DepotKnown = true;
            k.DepotOnline = true;
            k.DepotOutKnown = true;
            k.DepotOutPeriod = dp.CikisLitre;
            k.DepotOutTotal = dp.ToplamLitre;
            k.DepotFlow = dp.CikisDebi;
            k.DepotTotalM3 = dp.ToplamM3;
            k.KlorBitti = false;
            k.DepotKapiAcik = false;
            k.Tasma = "Normal";
            k.SamandiraLabel = "Normal";
            k.SamandiraHint = "Seviye sensörü ve şamandıra uyumlu.";
            k.DepotAkuLabel = Fmt.N(12.6 + Math.Sin(t / 300) * 0.1, 1) + " V";
            k.Dp1Label = s;
            k.VanaOpen = cp.Vana == "ac";
            k.VanaLabel = cp.Vana == "ac" ? "Açık" : "Kapalı";
            k.Units.Add(new UnitStatus { Tip = "DP1", Name = dp.Ad, Online = true, Cubuk = 4, SebekeLabel = "4/5", LastLabel = s, LastRel = "az önce" });

            // In automatic mode, dosing follows depot outflow, so closing the valve stops dosing.
            // Manual mode uses the stored manual command instead.
            bool dRun = cp.DozajMode == "manuel" ? cp.DozajManual == "ac" : (dp.CikisLitre ?? 0) > 0;
            snap.Ctl = new ControlState
            {
                VanaCmd = cp.Vana,
                DozajMode = cp.DozajMode,
                DozajManualCmd = cp.DozajManual,
                DozajRunning = dRun,
                DozajRunningLabel = dRun ? "Çalışıyor" : "Duruyor",
                Program = "Debimetre ile orantılı · 100 L'de 12 sn dozaj"
            };
            return snap;
        }

        // Negative slots are clamped to well 0. An index beyond the list gets a placeholder well,
        // whose unset frequency reads as 0.
        int i = Math.Max(0, r.Slot);
        KuyuSlot sl = d != null && i < d.Kuyular.Count ? d.Kuyular[i] : new KuyuSlot { Ad = "Kuyu " + (i + 1) };
        Ctl co = C(i);
        bool calisiyor = sl.Calisiyor;
        double hz = sl.Hz ?? 0;
        snap.Device = new DeviceInfo { Name = sl.Ad, Code = sl.Istasyon, Location = "Örnek İl / Merkez", HasWell = true, HasDepot = false };
        k.Freq = hz;
        k.Preset = 50;
        // At 48.6 Hz this gives 2819 rpm.
        k.Rpm = Math.Round(hz * 58);
        // Power rises with the cube of the frequency ratio: 50 Hz gives 9.0 kW, give or take 0.15.
        k.Guc = calisiyor ? (1.6 + 7.4 * Math.Pow(hz / 50, 3) + Math.Sin(t / 4 + i) * 0.15) : 0;
        k.Sebeke = Math.Round(392 + Math.Sin(t / 11 + i) * 3);
        k.Ciko = calisiyor ? Math.Round(380 * hz / 50) : 0;
        k.Cikoa = sl.Akim;
        k.Bara = Math.Round(548 + Math.Sin(t / 13) * 2);
        k.Pv = 0;
        k.Sicaklik = Math.Round(36 + (calisiyor ? 5 : 0) + Math.Sin(t / 60 + i) * 1.2);
        k.Well = sl.Seviye ?? 50;
        k.WellKnown = true;
        k.WellOnline = true;
        // The totalizer grows at one rate whether or not the pump runs, so a stop never moves it
        // back.
        k.WellDebimetreL = 1284000 + i * 97000 + (t % 500000) * 0.6;
        k.PompaDebi = sl.Debi;
        // Run time is t modulo four hours, so it resets every 14400 s.
        k.CalismaSuresi = calisiyor ? (int)(t % 14400) : null;

        k.Running = calisiyor;
        k.Durum = calisiyor ? "İleri çalışıyor" : "Durdu";
        k.BoruIsitici = co.Boru == "ac";
        k.BoruIsiticiLabel = co.Boru == "ac" ? "Çalışıyor" : "Kapalı";
        k.KuyuKapiAcik = false;
        k.Ky1Label = s;
        k.Mod = co.Mode;
        k.AutoSource = co.AutoSource;
        k.ModLabel = co.Mode == "manuel" ? "Manuel" : (co.AutoSource == "samandira" ? "Otomatik · şamandıra" : "Otomatik · seviye");
        // A pending one-shot wins first, then the stored manual command; in automatic mode the
        // command simply mirrors the run state.
        k.Komut = co.Pending != "" ? co.Pending : (co.Mode == "manuel" ? co.ManualCmd : (calisiyor ? "ac" : "kapat"));
        // Any other command value shows as a dash.
        k.KomutLabel = k.Komut switch { "ac" => "Aç", "kapat" => "Kapat", "reset" => "Reset", _ => "—" };
        // Manual mode takes priority for the status text even when the well is running.
        if (co.Mode == "manuel")
        {
            k.StoryTone = "manual";
            k.StoryTitle = calisiyor ? "Kuyu çalışıyor — manuel" : "Kuyu durdu — manuel";
            k.StoryDetail = "Manuel mod: pompa elle " + (calisiyor ? "açıldı." : "kapatıldı.");
        }
        else if (calisiyor)
        {
            k.StoryTone = "run";
            k.StoryTitle = "Kuyu çalışıyor";
            // Wells that feed the main depot quote its rounded level, which is 72 when there is no
            // data; the other wells name their target in Turkish lowercase.
            k.StoryDetail = sl.AnaDepo ? $"Otomatik · ana depo %{Math.Round(d?.Depo.Seviye ?? 72)} — doluma devam ediyor" : "Otomatik · " + sl.Hedef.ToLower(Fmt.TR) + " doluyor";
        }
        else
        {
            k.StoryTone = "stop";
            k.StoryTitle = "Kuyu duruyor";
            k.StoryDetail = "Depo dolu — seviye düşünce otomatik açılacak.";
        }
        // Signal bars cycle through 3, 4, 5 by well index: well 0 gets 3, and well 4 gets 4.
        k.Units.Add(new UnitStatus { Tip = "KY1", Name = sl.Ad, Online = true, Cubuk = 3 + i % 3, SebekeLabel = (3 + i % 3) + "/5", LastLabel = s, LastRel = "az önce" });

        snap.Ctl = new ControlState
        {
            WellMode = co.Mode,
            AutoSource = co.AutoSource,
            StoredCmd = co.ManualCmd,
            PendingCmd = k.Komut,
            OneShot = co.Pending == "reset",
            BoruCmd = co.Boru,
            StartPct = 40,
            StopPct = 90,
            DepoSeviye = d?.Depo.Seviye is double dsv ? (int?)Math.Round(dsv) : null,
            SeviyeHazir = true
        };

        // Power passes to the meter as 0 when missing; on the well path the meter is built from
        // the same t and run state as the live data.
        snap.Energy = DemoMeter(i, calisiyor, t, k.Guc ?? 0);
        return snap;
    }

    /// <summary>Her kuyu için tutarlı ama farklı sahte enerji analizörü ölçümü. V / A / Hz / cos φ
    /// değerleri zamanla dalgalanır; sayaç kWh değeri zamanla yükselir, pompa durunca geri düşmez.</summary>
    private static EnergyMeter DemoMeter(int i, bool run, double t, double kw)
    {
        // Gives a sine of amplitude a and period divisor k; the i*1.7 phase offset keeps each
        // well's meter out of step with the others.
        double W(double a, double k) => Math.Sin(t / k + i * 1.7) * a;
        // A running well draws 61 A plus 0.8 A per index; a stopped one keeps a 0.4 A residual.
        double I = run ? 61 + i * 0.8 : 0.4;
        double?[] V = new double?[] { 223.8 + W(.6, 7), 224.1 + W(.5, 9), 224.0 + W(.6, 11) };
        double?[] A = new double?[] { I - 1.6 + W(.4, 5), I + 1.5 + W(.5, 6), I + 0.4 + W(.4, 8) };
        double?[] Hzs = new double?[] { 50 + W(.03, 3), 50 + W(.03, 4), 49.98 + W(.03, 5) };
        double cos = run ? 0.84 + W(.01, 13) : 0;
        // At I=61 this is 672.016*61/1000 = 41.0; with cos 0.84, active power comes out near 34.4.
        double sVA = run ? 672.016 * I / 1000 : 0.04;
        double pkw = run ? sVA * cos : 0;
        // The per-phase P, Q and S values are the total split evenly three ways, each rounded
        // separately, so their sum can differ from the total by rounding.
        return new EnergyMeter
        {
            Id = i + 1, Ok = true, Ct = 20, Vt = 1,
            V = V,
            VMin = new double?[] { 207.9, 206.6, 207.6 },
            VMax = new double?[] { 230.3, 231.7, 230.7 },
            VAvg = new double?[] { 223.9, 224.2, 223.8 },
            Vll = new double?[] { 387.8 + W(.8, 7), 388.2 + W(.8, 9), 387.9 + W(.8, 11) },
            I = A,
            IMax = new double?[] { 217.2 - i * 40, 208.8 - i * 30, 219.9 - i * 45 },
            IDmd = new double?[] { I - 0.4, I + 1.8, I + 0.6 },
            IN = run ? 0.4 : 0.05,
            Hz = Hzs,
            Cos = new double?[] { cos + .006, cos + .010, cos - .015 },
            Pf = new double?[] { cos + .006, cos + .010, cos - .015, cos },
            P = new double?[] { Math.Round(pkw / 3), Math.Round(pkw / 3), Math.Round(pkw / 3), Math.Round(pkw) },
            Q = new double?[] { Math.Round(sVA * .55 / 3), Math.Round(sVA * .55 / 3), Math.Round(sVA * .55 / 3), Math.Round(sVA * .55) },
            S = new double?[] { Math.Round(sVA / 3), Math.Round(sVA / 3), Math.Round(sVA / 3), Math.Round(sVA) },
            Kwh = Math.Round(693900 + i * 1196000 + t * 0.0095) / 1000,
            Running = run, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), AgeSec = 4,
            VPhase = V.Average(), VLine = new double?[] { 387.8 + W(.8, 7), 388.2 + W(.8, 9), 387.9 + W(.8, 11) }.Average(), IAvg = A.Average(), ITot = A.Sum(),
            HzAvg = Hzs.Average(), PfTot = cos, Kw = Math.Round(pkw),
            UnbV = 0.12, UnbI = run ? 2.6 : 0
        };
    }

    public string Command(DeviceRef r, string target, string action)
    {
        // The depot always maps to key -1, whatever slot it carries.
        Ctl c = C(r.IsDepot ? -1 : r.Slot);
        // An unknown target changes nothing, yet the same confirmation text is still returned.
        switch (target)
        {
            case "well_mode":
                // Any action other than set_manuel selects automatic mode; the float source is
                // chosen only by the exact set_otomatik_samandira action.
                if (action == "set_manuel") { c.Mode = "manuel"; }
                else { c.Mode = "otomatik"; c.AutoSource = action == "set_otomatik_samandira" ? "samandira" : "seviye"; }
                // Changing mode drops any pending reset.
                c.Pending = "";
                break;
            case "inverter":
                // A reset is held as pending, without touching the stored run command, until a
                // later mode or open/close command clears it.
                if (action == "inverter_reset") c.Pending = "reset";
                else { c.ManualCmd = action == "inverter_ac" ? "ac" : "kapat"; c.Pending = ""; }
                break;
            // The action string is stored as given, and Snapshot treats only "ac" as on.
            case "boru": c.Boru = action; break;
            case "vana": c.Vana = action; break;
            case "dozaj":
                // Unrecognized dosing actions are ignored.
                switch (action)
                {
                    case "set_manuel": c.DozajMode = "manuel"; break;
                    case "set_otomatik": c.DozajMode = "otomatik"; break;
                    case "manuel_ac": c.DozajManual = "ac"; break;
                    case "manuel_kapat": c.DozajManual = "kapat"; break;
                }
                break;
        }
        return "Demo: komut uygulandı (gerçek cihaza gönderilmez).";
    }

    /// <summary>Tanıtım için sabit bir olay geçmişi (en yeniden eskiye).</summary>
    public List<EventItem> Events(DateTime now)
    {
        // Dakika holds the age of each event in minutes. Entries are listed in ascending age, so
        // the output runs newest first.
        var model = new (int Dakika, string Baslik, string Mesaj, string Istasyon, string Kategori, string Durum)[]
        {
            (4, "Kuyu kapısı açıldı", "Kuyu 3 kapı sensörü: açık", "Kuyu 3", "ariza", "Açık"),
            (27, "İnverter uyarısı", "Kuyu 2 — kısa süreli aşırı akım (OC), otomatik toparlandı", "Kuyu 2", "ariza", "Kapandı"),
            (58, "Elektrik geldi", "Şebeke gerilimi normale döndü (392 V)", "Kuyu 1", "diger", "Kapandı"),
            (64, "Elektrik gitti", "Şebeke kesintisi — pompa durdu", "Kuyu 1", "ariza", "Kapandı"),
            (95, "Klor tankı dolduruldu", "Klor tankında klor var", "Ana Depo", "diger", "Bilgi"),
            (140, "Depo doldu", "Ana depo %90 — kuyular otomatik durdu", "Ana Depo", "diger", "Bilgi"),
            (210, "Klor tankı bitti", "Klor tankı boş — dozaj durdu", "Ana Depo", "ariza", "Kapandı"),
            (330, "Yetkisiz kapı açılışı", "Depo kapısı tanımsız kartla açıldı", "Ana Depo", "guvenlik", "İncelendi"),
            (480, "Pompa manuel açıldı", "Operatör: Kuyu 4 manuel aç", "Kuyu 4", "diger", "Bilgi"),
            (720, "Bağlantı koptu", "Kuyu 5 GSM bağlantısı 6 dk kesildi", "Kuyu 5", "ariza", "Kapandı"),
            (1100, "Elektrik geldi", "Şebeke gerilimi normale döndü", "Kuyu 3", "diger", "Kapandı"),
            (1440, "Günlük rapor", "Dünkü toplam çıkış 412 m³", "Ana Depo", "diger", "Bilgi"),
            (1900, "İnverter arızası", "Kuyu 4 — düşük gerilim (LU), reset sonrası çalıştı", "Kuyu 4", "ariza", "Kapandı"),
            (2600, "Depo kapısı açıldı", "Bakım ekibi — kartlı giriş", "Ana Depo", "guvenlik", "Onaylı")
        };
        // Each age is turned into an absolute time relative to now, so the history always moves
        // along with the clock.
        return [.. model.Select(e =>
        {
            DateTime t = now.AddMinutes(-e.Dakika);
            return new EventItem
            {
                Title = e.Baslik, Message = e.Mesaj, Station = e.Istasyon, Category = e.Kategori, Status = e.Durum,
                At = t, TimeFull = t.ToString("dd.MM.yyyy HH:mm", Fmt.TR), TimeRelative = Rel(now - t)
            };
        })];
    }

    /// <summary>
    /// Durations are truncated, not rounded. 58 minutes gives "58 dk önce", 140 gives "2 sa önce",
    /// and 1440 gives "1 gün önce" because 24 hours is not below 24.
    /// </summary>
    private static string Rel(TimeSpan d)
    {
        if (d.TotalMinutes < 1) return "az önce";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} dk önce";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} sa önce";
        return $"{(int)d.TotalDays} gün önce";
    }

    /// <summary>Tanıtım için günlük rapor (tüm kuyular + Ana Depo).</summary>
    public ReportData Report(SistemData? d, int stationIndex, DateTime from, DateTime to)
    {
        // Wells get ids from 1 upward by position, and the depot gets the fixed id 100.
        var stations = new List<StationRef>();
        List<KuyuSlot> kl = d?.Kuyular ?? [];
        for (int i = 0; i < kl.Count; i++) stations.Add(new StationRef { Id = i + 1, Name = kl[i].Ad, Code = kl[i].Istasyon });
        stations.Add(new StationRef { Id = 100, Name = d?.Depo.Ad ?? "Ana Depo", Code = d?.Depo.Istasyon ?? "AKT-009" });
        // The depot is always added, so the list is never empty and an unknown id falls back to
        // the first entry.
        StationRef st = stations.FirstOrDefault(x => x.Id == stationIndex) ?? stations[0];
        bool depo = st.Id == 100;
        ReportData rep = new()
        {
            Device = st, Devices = stations, From = from.Date, To = to.Date, Today = DateTime.Today,
            MaxFrom = DateTime.Today.AddDays(-365), IsDemo = true
        };
        var (debi, _, _) = depo ? (160.0, 0.0, false) : Profil[(st.Id - 1) % Profil.Length];
        int pumpSec = 0;
        for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            // Gün içeriğinin genişliği kuyu/tarihe göre değişsin — sabit değer göstermesini önler.
            double varyans = Math.Sin(day.DayOfYear * 7 + st.Id * 13) * 0.5 + 0.5;
            // Wells pump between 9 and 17 hours a day; a variance of 0.5 gives 13 h, which is
            // 46800 s.
            int sn = depo ? 0 : (int)((9 + varyans * 8) * 3600);
            // Converts m³/h and seconds to litres. At 42 m³/h for 46800 s that is 42*46800/3.6 =
            // 546000 L.
            double well = depo ? 0 : debi * sn / 3.6;
            // The depot reports only inflow, from 380000 to 470000 L, and has no pump time.
            double din = depo ? 380000 + varyans * 90000 : 0;
            pumpSec += sn;
            rep.Rows.Add(new ReportRow
            {
                Day = day, DayLabel = day.ToString("dd.MM.yyyy", Fmt.TR),
                WellL = Math.Round(well, 1), DepotL = Math.Round(din, 1), TotalL = Math.Round(well + din, 1),
                PumpSec = sn, PumpLabel = sn > 0 ? $"{sn / 3600} sa {(sn % 3600) / 60} dk" : "—",
                KlorEmptyLabel = (day.Day % 9 == 0 && depo) ? "1 sa 20 dk" : "—"
            });
        }
        // Rows are built oldest first and then reversed, so the newest day comes first; the totals
        // do not depend on the order.
        rep.Rows.Reverse();
        // If from is after to, no rows are made, the day count is 0, and the average is kept at 0
        // rather than dividing by zero.
        rep.Days = rep.Rows.Count;
        rep.WellL = rep.Rows.Sum(x => x.WellL);
        rep.DepotL = rep.Rows.Sum(x => x.DepotL);
        rep.TotalL = rep.Rows.Sum(x => x.TotalL);
        rep.AvgDailyL = rep.Days > 0 ? rep.TotalL / rep.Days : 0;
        // This uses the same hours and minutes format as the rows; 46800 s shows as "13 sa 0 dk".
        rep.PumpLabel = pumpSec > 0 ? $"{pumpSec / 3600} sa {(pumpSec % 3600) / 60} dk" : "—";
        return rep;
    }
}
