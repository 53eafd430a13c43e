/*
 * Turns one device's live response into a snapshot of device info, live readings, control state,
 * permissions and an optional energy meter, handing each sub-node to its own parser. EnergyMeter
 * reads scalar values and fixed-length arrays from the meter node. It takes its timestamp and age
 * from the enclosing object, which DeviceSnapshot passes in.
 */
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

/// <summary>canli.php çıktısı — tek cihazın anlık verisi.</summary>
public sealed class DeviceSnapshot
{
    public DeviceInfo Device = new();
    public CanliData Live = new();
    public ControlState Ctl = new();
    public Perms Perms = new();
    public EnergyMeter? Energy;
    public string Zaman = "";
    public bool IsDemo;

    public static DeviceSnapshot Parse(JsonNode? n)
    {
        // Sub-nodes are read with null-conditional access, so a null root still produces a
        // snapshot. In that case each nested parser is handed null.
        var s = new DeviceSnapshot
        {
            Device = DeviceInfo.Parse(n?["device"]),
            Live = CanliData.Parse(n?["live"]),
            Ctl = ControlState.Parse(n?["ctl"]),
            Perms = Perms.Parse(n?["perms"]),
        };
        // Energy stays null unless "enerji" is a JSON object. Its "at" and "ageSec" come from that
        // outer object, not from "meter", and EnergyMeter.Parse still gives null when "meter"
        // itself is absent.
        if (n?["enerji"] is JsonObject en)
        {
            s.Energy = EnergyMeter.Parse(en["meter"], J.Str(en, "at", ""), J.Int(en, "ageSec"));
        }
        s.Zaman = J.Str(n, "zaman", "");
        return s;
    }
}

public sealed class EnergyMeter
{
    public int Id;
    public bool Ok;
    public int? Ct;
    public double? Vt, IN, ITot, Kwh, VPhase, VLine, IAvg, HzAvg, PfTot, Kw, UnbV, UnbI;
    /// <summary>
    /// The per-phase series hold three entries, while Pf, P, Q and S hold four. Each array keeps
    /// its length whatever the JSON contains.
    /// </summary>
    public double?[] V = new double?[3], VMin = new double?[3], VMax = new double?[3], VAvg = new double?[3],
        Vll = new double?[3], I = new double?[3], IMax = new double?[3], IDmd = new double?[3],
        Hz = new double?[3], Cos = new double?[3];
    public double?[] Pf = new double?[4], P = new double?[4], Q = new double?[4], S = new double?[4];
    public bool Running;
    public string At = "";
    public int? AgeSec;

    private static double?[] Arr(JsonNode? n, string key, int len)
    {
        // Always returns exactly len entries: extra JSON items are ignored, missing ones stay
        // null, and any item that is not a number becomes null. For example, len 3 with [230.1,
        // "x"] gives [230.1, null, null].
        var a = new double?[len];
        if (n?[key] is JsonArray ar)
        {
            for (var i = 0; i < len && i < ar.Count; i++)
            {
                a[i] = ar[i] is JsonValue jv && jv.TryGetValue<double>(out var d) ? d : null;
            }
        }
        return a;
    }

    public static EnergyMeter? Parse(JsonNode? n, string at = "", int? ageSec = null)
    {
        // Only a missing meter node gives null. Any other node yields a meter whose absent values
        // fall back to 0, false or null.
        if (n is null)
        {
            return null;
        }
        return new EnergyMeter
        {
            Id = J.Int(n, "id") ?? 0,
            Ok = J.Bool(n, "ok"),
            Ct = J.Int(n, "ct"),
            Vt = J.Num(n, "vt"),
            V = Arr(n, "v", 3), VMin = Arr(n, "vMin", 3), VMax = Arr(n, "vMax", 3),
            VAvg = Arr(n, "vAvg", 3), Vll = Arr(n, "vll", 3), I = Arr(n, "i", 3), IMax = Arr(n, "iMax", 3),
            IDmd = Arr(n, "iDmd", 3), IN = J.Num(n, "iN"), ITot = J.Num(n, "iTot"), Hz = Arr(n, "hz", 3),
            Cos = Arr(n, "cos", 3), Pf = Arr(n, "pf", 4), P = Arr(n, "p", 4), Q = Arr(n, "q", 4), S = Arr(n, "s", 4),
            Kwh = J.Num(n, "kwh"), VPhase = J.Num(n, "vPhase"), VLine = J.Num(n, "vLine"), IAvg = J.Num(n, "iAvg"),
            HzAvg = J.Num(n, "hzAvg"), PfTot = J.Num(n, "pfTot"), Kw = J.Num(n, "kw"), UnbV = J.Num(n, "unbV"),
            UnbI = J.Num(n, "unbI"), Running = J.Bool(n, "running"),
            At = at, AgeSec = ageSec,
        };
    }
}
