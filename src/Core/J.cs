/*
 * Reads single values out of JSON nodes for the parsers. A null node, an array, a plain value or
 * a missing key gives the default instead of throwing, and numbers that arrive as strings are read
 * with the invariant culture.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

public static class J
{
    private static JsonValue? Val(JsonNode? n, string key) => n is JsonObject o && o[key] is JsonValue v ? v : null;

    public static string Str(JsonNode? n, string key, string def = "")
    {
        var v = Val(n, key);
        if (v is null) return def;
        if (v.TryGetValue(out string? s)) return s ?? def;
        return v.GetValueKind() is JsonValueKind.Null ? def : v.ToJsonString();
    }

    public static double? Num(JsonNode? n, string key)
    {
        var v = Val(n, key);
        if (v is null) return null;
        if (v.GetValueKind() == JsonValueKind.Number) return double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture);
        if (v.GetValueKind() == JsonValueKind.True) return 1;
        if (v.GetValueKind() == JsonValueKind.False) return 0;
        return v.TryGetValue(out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
    }

    public static int? Int(JsonNode? n, string key) => Num(n, key) is double d ? (int)Math.Round(d) : null;

    public static bool? NBool(JsonNode? n, string key)
    {
        var v = Val(n, key);
        if (v is null) return null;
        if (v.TryGetValue(out bool b)) return b;
        if (Num(n, key) is double d) return d != 0;
        return v.TryGetValue(out string? s) && bool.TryParse(s, out b) ? b : null;
    }

    public static bool Bool(JsonNode? n, string key, bool def = false) => NBool(n, key) ?? def;
}
