/*
 * Wraps one HttpClient to call a JSON HTTP service that pings, pushes product lines, sets a SKU's
 * stock, fetches new orders and sets an order's status. The constructor configures the base
 * address, timeout and key header once, and every call shares them. Each public method sends one
 * request with camelCase JSON, reads the body as text, and passes non-success responses to
 * ParseError. Exceptions inside each method are caught, and their message is returned in the tuple
 * with Ok false and empty or zero data.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CybeZa.WPF.Services.Market;

/// <summary>
/// Pazaryeri köprüsü istemcisi. Yalnızca ping/push/stock/orders rotaları vardır.
/// </summary>
public class MarketService
{
    private readonly HttpClient _http;

    public MarketService(string baseUrl, string apiKey, HttpMessageHandler? handler = null)
    {
        // A supplied handler replaces the default transport for all requests.
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        // The ten-second limit covers every call; when it expires, the exception is caught and
        // returned as the error text.
        _http.Timeout = TimeSpan.FromSeconds(10);
        if (!string.IsNullOrWhiteSpace(baseUrl) &&
            Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri))
        {
            _http.BaseAddress = uri;
        }
        if (!string.IsNullOrEmpty(apiKey))
        {
            // Sent on every request; with an empty key, no header is added.
            _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        }
    }

    /// <summary>
    /// Outgoing names become camelCase (Stock becomes "stock", Products becomes "products"), and
    /// incoming names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public async Task<(bool Ok, string? Shop, string? Error)> PingAsync()
    {
        try
        {
            using var resp = await _http.GetAsync("api/ping/");
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return (false, null, ParseError(body, resp));
            var res = JsonSerializer.Deserialize<PingResult>(body, JsonOpts);
            // The result follows the body's ok field, not just the HTTP status; a body of "null"
            // gives false.
            return (res?.Ok ?? false, res?.Shop, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    public async Task<(bool Ok, int Upserted, string? Error)> PushProductsAsync(List<MarketPushLine> lines)
    {
        try
        {
            using var content = JsonContent(new PushPayload(lines));
            using var resp = await _http.PutAsync("api/products/", content);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return (false, 0, ParseError(body, resp));
            var res = JsonSerializer.Deserialize<PushResult>(body, JsonOpts);
            // A null body still counts as success, with zero upserted.
            return (true, res?.Upserted ?? 0, null);
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }

    public async Task<(bool Ok, string? Error)> UpdateStockAsync(string sku, int stock)
    {
        try
        {
            using var content = JsonContent(new StockPayload(stock));
            // The SKU is escaped so it stays one path segment, so "A/B 1" becomes "A%2FB%201".
            using var resp = await _http.PostAsync($"api/products/{Uri.EscapeDataString(sku)}/stock/", content);
            var body = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode ? (true, null) : (false, ParseError(body, resp));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task<(bool Ok, List<MarketOrder> Orders, string? Error)> GetNewOrdersAsync()
    {
        try
        {
            using var resp = await _http.GetAsync("api/orders/new/");
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return (false, new List<MarketOrder>(), ParseError(body, resp));
            // A JSON null body becomes an empty list, so the caller never receives null.
            var orders = JsonSerializer.Deserialize<List<MarketOrder>>(body, JsonOpts) ?? new List<MarketOrder>();
            return (true, orders, null);
        }
        catch (Exception ex)
        {
            return (false, new List<MarketOrder>(), ex.Message);
        }
    }

    public async Task<(bool Ok, string? Error)> SetOrderStatusAsync(int id, string status)
    {
        try
        {
            using var content = JsonContent(new StatusPayload(status));
            using var resp = await _http.PostAsync($"api/orders/{id}/status/", content);
            var body = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode ? (true, null) : (false, ParseError(body, resp));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static StringContent JsonContent<T>(T value) =>
        new(JsonSerializer.Serialize(value, JsonOpts), Encoding.UTF8, "application/json");

    /// <summary>
    /// Returns the body's error field when it is present and not blank. Otherwise, an empty or
    /// non-JSON body, or a missing field, falls back to the numeric status, such as 502.
    /// </summary>
    private static string ParseError(string body, HttpResponseMessage resp)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<ErrorPayload>(body, JsonOpts);
            if (!string.IsNullOrWhiteSpace(payload?.Error))
                return payload!.Error!;
        }
        catch (JsonException) { /* sunucu JSON olmayan bir gövde döndü — HTTP kodu fallback */ }
        return $"veltatra.net yanıtı: HTTP {(int)resp.StatusCode}";
    }

    /// <summary>
    /// These private records mirror the wire bodies; with JsonOpts, {"ok":true,"shop":"x"} maps to
    /// PingResult(true, "x").
    /// </summary>
    private record PingResult(bool Ok, string? Shop);
    private record PushResult(int Upserted);
    private record StockPayload(int Stock);
    private record StatusPayload(string Status);
    private record ErrorPayload(string? Error);

    /// <summary>PUT api/products/ gövdesi.</summary>
    private record PushPayload(List<MarketPushLine> Products);
}
