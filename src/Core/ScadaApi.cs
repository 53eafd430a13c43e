/*
 * Client for the station's mobile JSON API. Every call goes through SendAsync, which builds the
 * URL from BaseUrl, attaches the bearer token when one is set, and turns transport failures,
 * non-JSON bodies, HTTP errors and replies without "ok": true into ApiException. The typed methods
 * then pass the checked JSON to the model parsers. LoginAsync returns the token without storing
 * it, so the caller must assign Token before calls that need a session. GetBytesAsync applies the
 * same error rules to file downloads but returns raw bytes.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core;

/// <summary>Mobil API istisnası — Status: HTTP kodu (0 = bağlantı / format).</summary>
public sealed class ApiException : Exception
{
    public int Status { get; }

    public ApiException(string message, int status = 0) : base(message)
    {
        Status = status;
    }

    /// <summary>
    /// Only HTTP 401 counts as an authentication failure; status 0 marks errors that produced no
    /// HTTP response.
    /// </summary>
    public bool IsAuth => Status == 401;
}

/// <summary>İstasyon /api/mobile/ sözleşmesinin C# istemcisi.</summary>
public sealed class ScadaApi
{
    private readonly HttpClient http;
    public string? Token { get; set; }
    public string BaseUrl { get; set; } = AppSettings.DefaultServer;

    public ScadaApi()
    {
        // One HttpClient is shared by every request of this instance, and its 15-second timeout
        // applies to all calls, file downloads included.
        http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ObdavelScadaDesktop/" + AppInfo.Version);
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// BaseUrl is normalized on every call, so a change takes effect with the next request.
    /// Relative paths are then resolved against it by the standard Uri rules.
    /// </summary>
    private Uri Url(string relative) => new(new Uri(AppSettings.NormalizeUrl(BaseUrl)), relative);

    private async Task<JsonNode> SendAsync(HttpMethod method, string relative, object? body = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, Url(relative));
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        req.Headers.TryAddWithoutValidation("X-Client-Active", "1");
        if (body is not null)
        {
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, ct).ConfigureAwait(true);
        }
        catch (TaskCanceledException)
        {
            // A cancelled ct token also lands here and is reported with the timeout message.
            throw new ApiException("Sunucu yanıt vermedi (zaman aşımı).");
        }
        catch (HttpRequestException e)
        {
            throw new ApiException("Sunucuya ulaşılamadı: " + e.Message);
        }

        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(true);
            JsonNode? j = null;
            // A body that fails to parse is treated like no JSON at all, so the check below can
            // choose the message from the status.
            try
            {
                j = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
            }
            // A 2xx reply without JSON gets a message about the server address, while an error
            // status reports just its code.
            if (j is null)
            {
                throw new ApiException(
                    resp.IsSuccessStatusCode
                        ? "Sunucudan beklenmeyen yanıt (JSON değil). Sunucu adresini kontrol edin."
                        : $"Sunucu hatası ({(int)resp.StatusCode}).",
                    (int)resp.StatusCode);
            }
            // Even a 2xx reply fails unless the body has ok true. The server's "error" text takes
            // priority over the generic message, and the HTTP status is kept so callers can test
            // IsAuth.
            if (!resp.IsSuccessStatusCode || !J.Bool(j, "ok"))
            {
                throw new ApiException(J.Str(j, "error", $"İstek başarısız ({(int)resp.StatusCode})."), (int)resp.StatusCode);
            }
            return j;
        }
    }

    public Task<JsonNode> GetAsync(string relative) => SendAsync(HttpMethod.Get, relative);
    public Task<JsonNode> PostAsync(string relative, object body) => SendAsync(HttpMethod.Post, relative, body);

    public async Task<byte[]> GetBytesAsync(string relative)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(relative));
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is TaskCanceledException or HttpRequestException)
        {
            throw new ApiException("Dosya indirilemedi: " + ex.Message);
        }
        using (resp)
        {
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
            // A JSON content type means the server sent an error object instead of a file, so the
            // reply is rejected even with a 2xx status.
            var ct = resp.Content.Headers.ContentType?.MediaType ?? "";
            if (!resp.IsSuccessStatusCode || ct.Contains("json"))
            {
                string msg;
                try
                {
                    // If the body is not JSON, the message falls back to the one built from the
                    // status code.
                    msg = J.Str(JsonNode.Parse(bytes), "error", $"Dosya alınamadı ({(int)resp.StatusCode}).");
                }
                catch (JsonException)
                {
                    msg = $"Dosya alınamadı ({(int)resp.StatusCode}).";
                }
                throw new ApiException(msg, (int)resp.StatusCode);
            }
            return bytes;
        }
    }

    /// <summary>Giriş: (token, kullanıcı). Yetkisiz → ApiException(401).</summary>
    public async Task<(string Token, UserInfo User)> LoginAsync(string username, string password)
    {
        // A successful reply without a token is still treated as an error, so callers never
        // receive an empty token.
        var j = await SendAsync(HttpMethod.Post, "api/mobile/login.php", new { username, password });
        var token = J.Str(j, "token", "");
        if (token == "")
        {
            throw new ApiException("Sunucu oturum anahtarı vermedi.");
        }
        return (token, UserInfo.Parse(j["user"]));
    }

    public async Task<(SistemData Data, UserInfo User, Perms Perms)> SistemAsync()
    {
        var j = await SendAsync(HttpMethod.Get, "api/mobile/scada.php");
        return (SistemData.Parse(j["data"]), UserInfo.Parse(j["user"]), Perms.Parse(j["perms"]));
    }

    public async Task<DeviceSnapshot> CanliAsync(int deviceId, int slot)
    {
        var j = await SendAsync(HttpMethod.Get, $"api/mobile/canli.php?id={deviceId}&slot={slot}");
        return DeviceSnapshot.Parse(j);
    }

    public async Task<List<EventItem>> EventsAsync(int limit = 120)
    {
        var j = await SendAsync(HttpMethod.Get, $"api/mobile/events.php?limit={limit}");
        var list = new List<EventItem>();
        if (j["events"] is JsonArray arr)
        {
            list.AddRange(arr.Select(EventItem.Parse));
        }
        return list;
    }

    public async Task<ReportData> ReportAsync(int deviceId, DateTime from, DateTime to)
    {
        var path = $"api/mobile/report.php?id={deviceId}&from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";
        return ReportData.Parse(await SendAsync(HttpMethod.Get, path));
    }

    /// <summary>
    /// Returns the server's "message" for display, or a generic confirmation when the reply has
    /// none.
    /// </summary>
    public async Task<string> ControlAsync(int deviceId, string target, string action, int depotIndex, int slot)
    {
        var j = await SendAsync(HttpMethod.Post, "api/mobile/control.php", new { deviceId, target, action, depotIndex, slot });
        return J.Str(j, "message", "Komut kaydedildi.");
    }
}
