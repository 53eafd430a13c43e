/*
 * Models the daily water report: station references, per-day rows and the period summary, all read
 * from the report response. Dates arrive as yyyy-MM-dd text. Every missing number falls back to
 * zero except the ppm average, which stays null.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

public sealed class StationRef
{
    public int Id;
    public string Name = "", Code = "";
    /// <summary>
    /// With an empty Code only the name is shown, so the text never ends with a dangling separator.
    /// </summary>
    public override string ToString() => Code == "" ? Name : Name + "  ·  " + Code;
}

public sealed class ReportRow
{
    public DateTime Day;
    public string DayLabel = "", PumpLabel = "", KlorEmptyLabel = "", PpmLabel = "";
    public double WellL, DepotL, TotalL;
    public int PumpSec;
}

public sealed class ReportData
{
    public StationRef Device = new();
    public List<StationRef> Devices = new();
    public DateTime From, To, Today, MaxFrom;
    public bool HasPpm;
    public int Days;
    public double WellL, DepotL, TotalL, AvgDailyL;
    public string PumpLabel = "—";
    public double? PpmAvg;
    public List<ReportRow> Rows = new();
    public bool IsDemo;

    /// <summary>
    /// Any text that is not exactly yyyy-MM-dd, including an empty string, becomes today's date
    /// instead of failing. A missing From or To therefore shows up as today.
    /// </summary>
    private static DateTime D(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Today;

    public static ReportData Parse(JsonNode? n)
    {
        var r = new ReportData
        {
            Device = new StationRef { Id = J.Int(n?["device"], "id") ?? 0, Name = J.Str(n?["device"], "name", ""), Code = J.Str(n?["device"], "code", "") },
            From = D(J.Str(n, "from", "")),
            To = D(J.Str(n, "to", "")),
            Today = D(J.Str(n, "today", "")),
            MaxFrom = D(J.Str(n, "maxFrom", "")),
            HasPpm = J.Bool(n, "hasPpm"),
            Days = J.Int(n?["summary"], "days") ?? 0,
            WellL = J.Num(n?["summary"], "wellL") ?? 0,
            DepotL = J.Num(n?["summary"], "depotL") ?? 0,
            TotalL = J.Num(n?["summary"], "totalL") ?? 0,
            AvgDailyL = J.Num(n?["summary"], "avgDailyL") ?? 0,
            PumpLabel = J.Str(n?["summary"], "pumpLabel", "—"),
            PpmAvg = J.Num(n?["summary"], "ppmAvg"),
        };
        // The station list and the rows are filled only when those keys hold arrays; otherwise
        // they stay empty lists.
        if (n?["devices"] is JsonArray darr)
        {
            foreach (var d in darr)
            {
                r.Devices.Add(new StationRef { Id = J.Int(d, "id") ?? 0, Name = J.Str(d, "name", ""), Code = J.Str(d, "code", "") });
            }
        }
        if (n?["rows"] is JsonArray arr)
        {
            foreach (var row in arr)
            {
                r.Rows.Add(new ReportRow
                {
                    Day = D(J.Str(row, "day", "")),
                    DayLabel = J.Str(row, "dayLabel", ""),
                    WellL = J.Num(row, "wellL") ?? 0,
                    DepotL = J.Num(row, "depotL") ?? 0,
                    TotalL = J.Num(row, "totalL") ?? 0,
                    PumpSec = J.Int(row, "pumpSec") ?? 0,
                    PumpLabel = J.Str(row, "pumpLabel", ""),
                    KlorEmptyLabel = J.Str(row, "klorEmptyLabel", ""),
                    PpmLabel = J.Str(row, "ppmLabel", ""),
                });
            }
        }
        return r;
    }
}
