/*
 * Holds one well's current control settings and parses them from a JSON node. The fallback passed
 * with each key mirrors the field's initializer, so a missing key leaves the same value as a fresh
 * instance. The three mode properties split the state into manual, automatic by float and
 * automatic by level.
 */
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

/// <summary>Bir kuyunun anlık kontrol durumu (kontrol.php ctl). Mobil /api/mobile/canli.php üretir.</summary>
public sealed class ControlState
{
    public string WellMode = "otomatik", AutoSource = "seviye", StoredCmd = "kapat", PendingCmd = "kapat";
    public bool OneShot;
    public string BoruCmd = "kapat";
    public int DepotIndex;
    public string VanaCmd = "kapat";
    public string DozajMode = "otomatik", DozajManualCmd = "kapat";
    public bool? DozajRunning;
    public string DozajRunningLabel = "—";
    public string Program = "";
    public int Pompa = 1;
    /// <summary>
    /// StartPct, StopPct and DepoSeviye are nullable, so a missing value stays null rather than
    /// turning into a zero percentage.
    /// </summary>
    public int? StartPct, StopPct, DepoSeviye;
    public bool SeviyeHazir;
    public string SeviyeNot = "";

    /// <summary>
    /// IsAutoSeviye holds for any automatic source other than "samandira", so an unknown or empty
    /// AutoSource counts as level mode. If WellMode is neither "manuel" nor "otomatik", all three
    /// properties are false.
    /// </summary>
    public bool IsManuel => WellMode == "manuel";
    public bool IsAutoSamandira => WellMode == "otomatik" && AutoSource == "samandira";
    public bool IsAutoSeviye => WellMode == "otomatik" && AutoSource != "samandira";

    public static ControlState Parse(JsonNode n)
    {
        return new ControlState
        {
            WellMode = J.Str(n, "wellMode", "otomatik"),
            AutoSource = J.Str(n, "autoSource", "seviye"),
            StoredCmd = J.Str(n, "storedCmd", "kapat"),
            PendingCmd = J.Str(n, "pendingCmd", "kapat"),
            OneShot = J.Bool(n, "oneShot"),
            BoruCmd = J.Str(n, "boruCmd", "kapat"),
            DepotIndex = J.Int(n, "depotIndex") ?? 0,
            VanaCmd = J.Str(n, "vanaCmd", "kapat"),
            DozajMode = J.Str(n, "dozajMode", "otomatik"),
            DozajManualCmd = J.Str(n, "dozajManualCmd", "kapat"),
            DozajRunning = J.NBool(n, "dozajRunning"),
            DozajRunningLabel = J.Str(n, "dozajRunningLabel", "—"),
            Program = J.Str(n, "program", ""),
            Pompa = J.Int(n, "pompa") ?? 1,
            StartPct = J.Int(n, "startPct"),
            StopPct = J.Int(n, "stopPct"),
            DepoSeviye = J.Int(n, "depoSeviye"),
            SeviyeHazir = J.Bool(n, "seviyeHazir"),
            SeviyeNot = J.Str(n, "seviyeNot", ""),
        };
    }
}
