/*
 * Models canli.php's "live" object: one device's readings, the well and depot sides, the command
 * story and the link status of each unit. The nested fault object is flattened into three fields
 * and each unit's "sebekeCubuk" becomes Cubuk; every other key is the member's camelCase name.
 */
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

/// <summary>canli.php live — tek cihazın anlık okumaları.</summary>
public sealed class CanliData
{
    /// <summary>
    /// The plain bools in this class are read with J.Bool, so a missing or unreadable key gives
    /// false. ConnLabel and the other strings are read with J.Str, so they give "".
    /// </summary>
    public bool Connected;
    public string ConnLabel = "";
    /// <summary>
    /// ElektrikKnown says whether ElektrikGitti holds a reading at all. With both keys missing,
    /// both are false.
    /// </summary>
    public bool ElektrikKnown, ElektrikGitti;
    public string ElektrikLabel = "";
    /// <summary>
    /// The nullable numbers stay null when the key is missing, JSON null or a non-numeric string. A
    /// JSON true or false becomes 1 or 0 through J.Num.
    /// </summary>
    public double? Tank;
    public bool TankKnown;
    public string TankLabel = "";
    public bool DepotKnown, DepotOnline, DepotOutKnown;
    public double? DepotOutPeriod, DepotOutTotal, DepotFlow, DepotTotalM3;
    /// <summary>
    /// These are three-state flags read with J.NBool. They stay null when the key is absent, unlike
    /// the plain bools, so a reader can tell unknown from false.
    /// </summary>
    public bool? KlorBitti, DepotKapiAcik;
    public string Tasma = "", SamandiraLabel = "", SamandiraHint = "", DepotAkuLabel = "", Dp1Label = "";
    public bool VanaOpen;
    public string VanaLabel = "";
    /// <summary>
    /// This list is filled only from a "unitStatus" array. Otherwise it stays empty, not null.
    /// </summary>
    public List<UnitStatus> Units = new();
    public double? Freq, Preset, Rpm, Guc, Sebeke, Ciko, Cikoa, Bara, Pv, Sicaklik, Well;
    public bool WellKnown, WellOnline;
    public double? WellDebimetreL, PompaDebi;
    /// <summary>
    /// J.Int rounds this to the nearest whole number, so 12.6 becomes 13.
    /// </summary>
    public int? CalismaSuresi;
    public bool Running;
    public string Durum = "";
    public bool? BoruIsitici, KuyuKapiAcik;
    public string BoruIsiticiLabel = "", Ky1Label = "", Mod = "", AutoSource = "", ModLabel = "", Komut = "", KomutLabel = "";
    public string StoryTone = "", StoryTitle = "", StoryDetail = "";
    /// <summary>
    /// FaultActive, FaultLabel and FaultDetail come from the nested "fault" object. AcilStop comes
    /// from the top level.
    /// </summary>
    public bool FaultActive, AcilStop;
    public string FaultLabel = "", FaultDetail = "";

    /// <summary>
    /// For a null node every J call gives its default, so Parse(null) returns flags false, numbers
    /// null, strings empty and no units.
    /// </summary>
    public static CanliData Parse(JsonNode? n)
    {
        // When "fault" is missing, f is null and the three fault fields fall back to false and "".
        var f = n?["fault"];
        var d = new CanliData
        {
            Connected = J.Bool(n, "connected"),
            ConnLabel = J.Str(n, "connLabel"),
            ElektrikKnown = J.Bool(n, "elektrikKnown"),
            ElektrikGitti = J.Bool(n, "elektrikGitti"),
            ElektrikLabel = J.Str(n, "elektrikLabel"),
            Tank = J.Num(n, "tank"),
            TankKnown = J.Bool(n, "tankKnown"),
            TankLabel = J.Str(n, "tankLabel"),
            DepotKnown = J.Bool(n, "depotKnown"),
            DepotOnline = J.Bool(n, "depotOnline"),
            DepotOutKnown = J.Bool(n, "depotOutKnown"),
            DepotOutPeriod = J.Num(n, "depotOutPeriod"),
            DepotOutTotal = J.Num(n, "depotOutTotal"),
            DepotFlow = J.Num(n, "depotFlow"),
            DepotTotalM3 = J.Num(n, "depotTotalM3"),
            KlorBitti = J.NBool(n, "klorBitti"),
            DepotKapiAcik = J.NBool(n, "depotKapiAcik"),
            Tasma = J.Str(n, "tasma"),
            SamandiraLabel = J.Str(n, "samandiraLabel"),
            SamandiraHint = J.Str(n, "samandiraHint"),
            DepotAkuLabel = J.Str(n, "depotAkuLabel"),
            Dp1Label = J.Str(n, "dp1Label"),
            VanaOpen = J.Bool(n, "vanaOpen"),
            VanaLabel = J.Str(n, "vanaLabel"),
            Freq = J.Num(n, "freq"),
            Preset = J.Num(n, "preset"),
            Rpm = J.Num(n, "rpm"),
            Guc = J.Num(n, "guc"),
            Sebeke = J.Num(n, "sebeke"),
            Ciko = J.Num(n, "ciko"),
            Cikoa = J.Num(n, "cikoa"),
            Bara = J.Num(n, "bara"),
            Pv = J.Num(n, "pv"),
            Sicaklik = J.Num(n, "sicaklik"),
            Well = J.Num(n, "well"),
            WellKnown = J.Bool(n, "wellKnown"),
            WellOnline = J.Bool(n, "wellOnline"),
            WellDebimetreL = J.Num(n, "wellDebimetreL"),
            PompaDebi = J.Num(n, "pompaDebi"),
            CalismaSuresi = J.Int(n, "calismaSuresi"),
            Running = J.Bool(n, "running"),
            Durum = J.Str(n, "durum"),
            BoruIsitici = J.NBool(n, "boruIsitici"),
            BoruIsiticiLabel = J.Str(n, "boruIsiticiLabel"),
            KuyuKapiAcik = J.NBool(n, "kuyuKapiAcik"),
            Ky1Label = J.Str(n, "ky1Label"),
            Mod = J.Str(n, "mod"),
            AutoSource = J.Str(n, "autoSource"),
            ModLabel = J.Str(n, "modLabel"),
            Komut = J.Str(n, "komut"),
            KomutLabel = J.Str(n, "komutLabel"),
            StoryTone = J.Str(n, "storyTone"),
            StoryTitle = J.Str(n, "storyTitle"),
            StoryDetail = J.Str(n, "storyDetail"),
            AcilStop = J.Bool(n, "acilStop"),
            FaultActive = J.Bool(f, "active"),
            FaultLabel = J.Str(f, "label"),
            FaultDetail = J.Str(f, "detail"),
        };
        // The pattern match skips the units when the key is missing, JSON null or not an array.
        if (n?["unitStatus"] is JsonArray arr)
        {
            // Each element is read with the same J helpers. A null or non-object element still
            // yields a UnitStatus, with empty strings, Online false and Cubuk null. AddRange
            // enumerates the lazy Select once, here.
            d.Units.AddRange(arr.Select(u => new UnitStatus
            {
                Tip = J.Str(u, "tip"),
                Name = J.Str(u, "name"),
                Online = J.Bool(u, "online"),
                Cubuk = J.Int(u, "sebekeCubuk"),
                SebekeLabel = J.Str(u, "sebekeLabel"),
                LastLabel = J.Str(u, "lastLabel"),
                LastRel = J.Str(u, "lastRel"),
            }));
        }
        return d;
    }
}

/// <summary>Bir haberleşme biriminin (KY1, DP1 …) bağlantı durumu.</summary>
public sealed class UnitStatus
{
    /// <summary>
    /// Tip and Name are taken as they arrive, or "" when absent.
    /// </summary>
    public string Tip = "", Name = "";
    public bool Online;
    /// <summary>
    /// Cubuk is read from the unit's "sebekeCubuk" key and rounded by J.Int. It is null when the
    /// key is missing.
    /// </summary>
    public int? Cubuk;
    /// <summary>
    /// These labels are kept as text as they stand; nothing here derives them from other fields.
    /// </summary>
    public string SebekeLabel = "", LastLabel = "", LastRel = "";
}
