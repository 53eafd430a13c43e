/*
 * Parses one event record from the event list and derives a display tone from its title and
 * category.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

public sealed class EventItem
{
    public string Title = "", Message = "", Station = "", Status = "", Category = "diger", TimeRelative = "", TimeFull = "";
    public int DeviceId;
    public DateTime? At;

    public static EventItem Parse(JsonNode? n)
    {
        var e = new EventItem
        {
            Title = J.Str(n, "title", "Olay"),
            Message = J.Str(n, "message", ""),
            Station = J.Str(n, "station", ""),
            Status = J.Str(n, "status", ""),
            Category = J.Str(n, "category", "diger"),
            TimeRelative = J.Str(n, "timeRelative", ""),
            TimeFull = J.Str(n, "timeFull", ""),
            DeviceId = J.Int(n, "deviceId") ?? 0,
        };
        // occurredAt is parsed with the invariant culture and treated as local time when it
        // carries no offset. If it cannot be parsed, At stays null, while the server's relative
        // and full time texts still fill the display fields.
        if (DateTime.TryParse(J.Str(n, "occurredAt", ""), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
        {
            e.At = d;
        }
        return e;
    }

    /// <summary>Olay tonu: ok / warn / err / info.</summary>
    public string Tone
    {
        // The checks run in order, so a title containing "geldi" or "normal" is "ok" even in the
        // "guvenlik" category. Next, security events or titles with "gitti" or "kesildi" give
        // "err", then "ariza" gives "warn", and everything else is "info".
        get
        {
            var l = Title.ToLower(Fmt.TR);
            if (l.Contains("geldi") || l.Contains("normal"))
            {
                return "ok";
            }
            if (Category == "guvenlik" || l.Contains("gitti") || l.Contains("kesildi"))
            {
                return "err";
            }
            if (Category == "ariza")
            {
                return "warn";
            }
            return "info";
        }
    }
}
