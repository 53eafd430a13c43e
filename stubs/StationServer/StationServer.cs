/*
 * Stand-in for the station server, the server whose api/mobile/*.php endpoints command the pumps and
 * valves at the wells. Create builds a fresh app over freshly seeded in-memory state (tests start it
 * in-process on a free loopback port). Api.Map routes one endpoint: it reads the JSON body, takes the
 * state's lock, advances the simulation, checks the bearer token and turns an Err into the
 * {"ok":false,"error":…} reply that the client shows.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Stubs.Station;

public static class StationServer
{
    /// <summary>Builds a new app with its own state; calls are independent of each other.</summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var st = new StationState(DateTime.Now);
        CoreApi.Map(app, st);
        PageApi.Map(app, st);
        return app;
    }
}

/// <summary>A refused request: the message goes back as "error" with this HTTP status.</summary>
internal sealed class Err(string message, int status = 400) : Exception(message)
{
    public int Status => status;
}

/// <summary>One request as the handlers see it. Me is null only on endpoints mapped with anon.</summary>
internal sealed record Call(StationState St, User Me, HttpRequest Req, JsonNode? Body)
{
    public bool Post => HttpMethods.IsPost(Req.Method);
    public string Q(string key) => Req.Query[key].ToString();
    public int QInt(string key) => int.TryParse(Q(key), out var v) ? v : 0;
    /// <summary>POSTs carry the action in the body, GETs in the query.</summary>
    public string Action => Post ? Str("action") : Q("action");
    public string Str(string key) => Api.Str(Body, key).Trim();
}

internal static class Api
{
    private static readonly JsonSerializerOptions Opt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Map(this WebApplication app, StationState st, string name, Func<Call, IResult> handle, bool anon = false) =>
        app.MapMethods("/api/mobile/" + name, ["GET", "POST"], async (HttpRequest req) =>
        {
            JsonNode? body = null;
            try
            {
                if (HttpMethods.IsPost(req.Method)) body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
            }
            catch (JsonException) { return Fail("İstek gövdesi JSON değil.", 400); }
            lock (st)
            {
                st.Tick(DateTime.Now);
                var me = st.UserByToken(req.Headers.Authorization.ToString());
                if (me is null && !anon) return Fail("Oturum geçersiz; lütfen tekrar giriş yapın.", 401);
                try { return handle(new Call(st, me!, req, body)); }
                catch (Err e) { return Fail(e.Message, e.Status); }
            }
        });

    public static IResult Ok(JsonObject o)
    {
        o["ok"] = true;
        return Send(o, 200);
    }

    public static IResult Fail(string error, int status) => Send(new JsonObject { ["ok"] = false, ["error"] = error }, status);

    private static IResult Send(JsonObject o, int status) =>
        Results.Text(o.ToJsonString(Opt), "application/json; charset=utf-8", Encoding.UTF8, status);

    // Readers for request bodies: a missing key or a node of another kind gives the default.
    public static string Str(JsonNode? n, string k, string def = "") =>
        n is JsonObject o && o[k] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToString()) : def;
    public static double? Num(JsonNode? n, string k) =>
        n is JsonObject o && o[k] is JsonValue v && (v.TryGetValue<double>(out var d)
            || double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) ? d : null;
    public static int? Int(JsonNode? n, string k) => Num(n, k) is double d ? (int)d : null;
    public static bool Bool(JsonNode? n, string k) => n is JsonObject o && o[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static IEnumerable<JsonNode?> List(JsonNode? n, string k) => n is JsonObject o && o[k] is JsonArray a ? a : [];

    public static JsonArray Arr<T>(IEnumerable<T> xs, Func<T, JsonNode?> f) => new([.. xs.Select(f)]);
}
