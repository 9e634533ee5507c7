/*
 * Wraps HttpClient for JSON calls to a fleet server. Static registration uses a throwaway client
 * without install headers, while instances send the install id and key as default headers on each
 * heartbeat. Calls return an (Ok, Resp, Error) tuple instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CybeZa.WPF.Services.Fleet;

internal class FleetApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;

    /// <summary>
    /// The HttpClient owns a passed handler and disposes it along with itself.
    /// </summary>
    public FleetApiClient(string baseUrl, string? installId, string? installKey, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(10);

        if (!string.IsNullOrWhiteSpace(baseUrl) &&
            Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri))
        {
            _http.BaseAddress = uri;
        }

        if (!string.IsNullOrEmpty(installId)) _http.DefaultRequestHeaders.Add("X-Install-Id", installId);
        if (!string.IsNullOrEmpty(installKey)) _http.DefaultRequestHeaders.Add("X-Install-Key", installKey);
    }

    public static async Task<(bool Ok, FleetRegisterResp? Resp, string? Error)> RegisterAsync(string baseUrl, FleetRegisterReq req, HttpMessageHandler? handler = null)
    {
        using var client = new FleetApiClient(baseUrl, installId: null, installKey: null, handler);
        try
        {
            using var content = JsonContent(req);
            using var resp = await client._http.PostAsync("v1/installs/register", content);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, null, ErrorFrom(body, resp));

            var dto = JsonSerializer.Deserialize<FleetRegisterResp>(body, JsonOpts);
            // A success status alone is not enough: an empty Guid or a blank key is rejected.
            if (dto is null || dto.InstallId == Guid.Empty || string.IsNullOrEmpty(dto.InstallKey))
                return (false, null, "Sunucu beklenmeyen yanit dondu");

            return (true, dto, null);
        }
        catch (Exception e)
        {
            // Timeouts, network faults and malformed JSON all become the error text.
            return (false, null, e.Message);
        }
    }

    public async Task<(bool Ok, FleetHeartbeatResp? Resp, string? Error)> HeartbeatAsync(FleetHeartbeatReq req)
    {
        if (req is null) return (false, null, "istek bos");
        try
        {
            using var content = JsonContent(req);
            using var resp = await _http.PostAsync("v1/installs/me/heartbeat", content);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, null, ErrorFrom(body, resp));

            var dto = JsonSerializer.Deserialize<FleetHeartbeatResp>(body, JsonOpts);
            // A body of literal null yields Ok with a null Resp. Otherwise null lists become
            // empty, so callers can enumerate them directly.
            if (dto is not null)
            {
                dto = dto with
                {
                    Announcements = dto.Announcements ?? [],
                    Ads = dto.Ads ?? [],
                };
            }
            return (true, dto, null);
        }
        catch (Exception e)
        {
            return (false, null, e.Message);
        }
    }

    private static StringContent JsonContent<T>(T value) =>
        new(JsonSerializer.Serialize(value, JsonOpts), Encoding.UTF8, "application/json");

    // Govdede "hata" alani varsa onu doner; parse basarisiz ya da alan yoksa
    // HTTP durum kodu doner.
    private static string ErrorFrom(string body, HttpResponseMessage resp)
    {
        try
        {
            // A body such as {"hata":"..."} supplies the message. Anything else, including
            // non-JSON, falls back to a status string such as "HTTP 503".
            var err = JsonSerializer.Deserialize<ErrorResponse>(body, JsonOpts);
            if (!string.IsNullOrWhiteSpace(err?.Hata)) return err!.Hata!;
        }
        catch (JsonException) { }
        return $"HTTP {(int)resp.StatusCode}";
    }

    public void Dispose() => _http.Dispose();

    private record ErrorResponse(string? Hata);
}
