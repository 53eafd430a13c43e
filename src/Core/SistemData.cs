/*
 * Models scada.php's "data": the wells and the main depot of the whole system. Each well and the
 * depot take their device id from "deviceId", or else from the id= of their detail link. A JSON
 * null stays null, and numbers may arrive as strings.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Obdavel.Scada.Core;

/// <summary>scada.php data — kuyular + ana depo.</summary>
public sealed class SistemData
{
    /// <summary>
    /// This is the top-level "demo" flag. Each well and the depot also read their own.
    /// </summary>
    public bool Demo;
    /// <summary>
    /// Depo starts as an empty DepoSlot, so it is never null even when "depo" is missing or not an
    /// object.
    /// </summary>
    public DepoSlot Depo = new();
    /// <summary>
    /// The list stays empty unless "kuyular" is an array.
    /// </summary>
    public List<KuyuSlot> Kuyular = new();
    public string Zaman = "";

    /// <summary>
    /// A null node gives Demo false, an empty Zaman, the default depot and no wells.
    /// </summary>
    public static SistemData Parse(JsonNode? n)
    {
        var d = new SistemData
        {
            Demo = J.Bool(n, "demo"),
            Zaman = J.Str(n, "zaman"),
        };
        // Only an object replaces the default depot; any other value leaves the constructed one in
        // place.
        if (n?["depo"] is JsonObject dp) d.Depo = DepoSlot.Parse(dp);
        // Wells keep the array's order. A null element still becomes a slot with defaults, such as
        // N 0 and DeviceId null.
        if (n?["kuyular"] is JsonArray arr) d.Kuyular.AddRange(arr.Select(KuyuSlot.Parse));
        return d;
    }

    /// <summary>deviceId yoksa detay bağlantısındaki id= (ör. detail-v2.php?id=15&amp;bolum=depo).</summary>
    internal static int? DeviceId(JsonNode? n)
    {
        // An explicit deviceId wins. A numeric string counts too, since J.Int reads numbers held
        // in strings.
        if (J.Int(n, "deviceId") is int id) return id;
        // The first id= that follows ? or & is taken. In "detail-v2.php?id=15&bolum=depo" this
        // gives 15, while "sid=3" is skipped because of the [?&] in front.
        var m = Regex.Match(J.Str(n, "href"), @"[?&]id=(\d+)");
        // No match, including a missing or empty href, gives null.
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }
}

public sealed class KuyuSlot
{
    public bool Demo;
    public int? DeviceId;
    /// <summary>
    /// N is the slot number from "n", or 0 when missing.
    /// </summary>
    public int N;
    public string Ad = "", Istasyon = "";
    public bool Tanimli, Online, AnaDepo;
    public string Hedef = "";
    public bool Calisiyor;
    public string Mod = "";
    /// <summary>
    /// J.Int rounds both thresholds to whole numbers, and each is null when absent.
    /// </summary>
    public int? AcEsik, KapatEsik;
    /// <summary>
    /// These flags read false when their key is missing, so unknown and false look the same here.
    /// </summary>
    public bool Ariza, AcilStop, ElektrikYok, KapiAcik;
    public double? Hz, Debi, Akim, Seviye;
    public string SonVeri = "", ArizaKisa = "", ArizaDetay = "";
    /// <summary>Enerji analizörü okuması (canli.php ile aynı "enerji" biçimi); yoksa null.</summary>
    public EnergyMeter? Energy;

    /// <summary>
    /// Energy is parsed only when "enerji" is an object. Its "meter" node, the "at" string (default
    /// "") and "ageSec" are handed to EnergyMeter.Parse.
    /// </summary>
    internal static KuyuSlot Parse(JsonNode? n) => new()
    {
        Demo = J.Bool(n, "demo"),
        DeviceId = SistemData.DeviceId(n),
        N = J.Int(n, "n") ?? 0,
        Ad = J.Str(n, "ad"),
        Istasyon = J.Str(n, "istasyon"),
        Tanimli = J.Bool(n, "tanimli"),
        Online = J.Bool(n, "online"),
        AnaDepo = J.Bool(n, "anaDepo"),
        Hedef = J.Str(n, "hedef"),
        Calisiyor = J.Bool(n, "calisiyor"),
        Mod = J.Str(n, "mod"),
        AcEsik = J.Int(n, "acEsik"),
        KapatEsik = J.Int(n, "kapatEsik"),
        Ariza = J.Bool(n, "ariza"),
        AcilStop = J.Bool(n, "acilStop"),
        ElektrikYok = J.Bool(n, "elektrikYok"),
        KapiAcik = J.Bool(n, "kapiAcik"),
        Hz = J.Num(n, "hz"),
        Debi = J.Num(n, "debi"),
        Akim = J.Num(n, "akim"),
        Seviye = J.Num(n, "seviye"),
        SonVeri = J.Str(n, "sonVeri"),
        ArizaKisa = J.Str(n, "arizaKisa"),
        ArizaDetay = J.Str(n, "arizaDetay"),
        Energy = n?["enerji"] is JsonObject en ? EnergyMeter.Parse(en["meter"], J.Str(en, "at", ""), J.Int(en, "ageSec")) : null,
    };
}

public sealed class DepoSlot
{
    public bool Demo;
    public int? DeviceId;
    public string Ad = "", Istasyon = "";
    public bool Tanimli, Online;
    public double? Seviye, CikisLitre, ToplamLitre, CikisDebi, ToplamM3;
    /// <summary>
    /// Unlike the well's plain KapiAcik, these stay null when the key is missing.
    /// </summary>
    public bool? KlorBitti, KapiAcik;
    public string SonVeri = "";

    internal static DepoSlot Parse(JsonNode? n) => new()
    {
        Demo = J.Bool(n, "demo"),
        DeviceId = SistemData.DeviceId(n),
        Ad = J.Str(n, "ad"),
        Istasyon = J.Str(n, "istasyon"),
        Tanimli = J.Bool(n, "tanimli"),
        Online = J.Bool(n, "online"),
        Seviye = J.Num(n, "seviye"),
        CikisLitre = J.Num(n, "cikisLitre"),
        ToplamLitre = J.Num(n, "toplamLitre"),
        CikisDebi = J.Num(n, "cikisDebi"),
        ToplamM3 = J.Num(n, "toplamM3"),
        KlorBitti = J.NBool(n, "klorBitti"),
        KapiAcik = J.NBool(n, "kapiAcik"),
        SonVeri = J.Str(n, "sonVeri"),
    };
}
