/*
 * Sends shop data to a mobile API over one HttpClient whose base address, ten-second timeout and
 * shop and key headers are fixed once in the constructor. Each public method turns its input into
 * a private request record, serializes it through JsonContent, and sends it to a relative "v1/..."
 * path. Each method returns a tuple that starts with a success flag and ends with an error
 * message. A non-success status is turned into text by ErrorFrom, and a thrown exception becomes
 * its own message.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CybeZa.WPF.Services.Mobile;

/// <summary>
/// Mobil API'sine giden HTTP istemcisi.
/// Tum metotlar asla firlatmaz; (basari, veri, hata) dondurur — ag kesintisinde
/// ana uygulama bozulmasin diye.
/// </summary>
public class MobileApiClient
{
    /// <summary>
    /// This one client is used by every method, so each request carries the timeout, base address
    /// and headers set in the constructor.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// The same options are used for outgoing bodies and incoming ones. CamelCase turns
    /// RegisterRequest.Name into "name", and case-insensitive reading accepts a response field
    /// named either "shopId" or "ShopId".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public MobileApiClient(string baseUrl, string shopId, string apiKey,
                           HttpMessageHandler? handler = null)
    {
        // A caller can pass its own message handler. Otherwise the client uses the default
        // transport.
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        // A request that runs past this limit throws. Each method's catch then returns the
        // exception's message as the error.
        _http.Timeout = TimeSpan.FromSeconds(10);

        if (!string.IsNullOrWhiteSpace(baseUrl)
            && Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri))
        {
            // Host koku korunsun diye "v1/..." goreli yollari kullaniliyor.
            _http.BaseAddress = uri;
        }

        // Each header is added only when its value is non-empty, so a client built without
        // credentials sends neither header.
        if (!string.IsNullOrEmpty(shopId))
            _http.DefaultRequestHeaders.Add("X-Shop-Id", shopId);
        if (!string.IsNullOrEmpty(apiKey))
            _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    /// <summary>
    /// These records give the JSON shapes of request bodies and of the parsed responses.
    /// </summary>
    private record RegisterRequest(string Name);
    private record RegisterResponse(Guid ShopId, string ApiKey);
    private record DaysRequest(List<MobileDayDto> Days);
    private record UpdatedResponse(int Updated);
    private record ReceiptsRequest(List<MobileReceiptDto> Receipts);
    private record UpsertedResponse(int Upserted);
    private record AccountsRequest(List<MobileCreditAccountDto> Accounts);
    private record LowStockRequest(List<MobileLowStockDto> Items);
    private record MobileAccountRequest(string Email);
    private record ErrorResponse(string? Error);

    public async Task<(bool ok, string shopId, string apiKey, string? error)> RegisterAsync(string shopName)
    {
        try
        {
            using var content = JsonContent(new RegisterRequest(shopName));
            using var resp = await _http.PostAsync("v1/shops/register", content);
            // The body is read before the status check so that a failed call can pass it to
            // ErrorFrom.
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
                return (false, "", "", ErrorFrom(body, resp));

            var r = JsonSerializer.Deserialize<RegisterResponse>(body, JsonOpts);
            // A success status is still treated as a failure when the id is missing or the key is
            // empty. A missing shopId field deserializes to Guid.Empty.
            if (r is null || r.ShopId == Guid.Empty || string.IsNullOrEmpty(r.ApiKey))
                return (false, "", "", "Sunucu beklenmeyen yanit dondu");

            // The Guid is formatted in its default hyphenated 36-character form.
            return (true, r.ShopId.ToString(), r.ApiKey, null);
        }
        catch (Exception ex)
        {
            // On any failure the id and key come back as empty strings, so callers must check ok
            // first.
            return (false, "", "", ex.Message);
        }
    }

    public async Task<(bool ok, int updated, string? error)> PushDailySalesAsync(List<MobileDayDto> days)
    {
        try
        {
            using var content = JsonContent(new DaysRequest(days));
            using var resp = await _http.PutAsync("v1/shops/me/daily-sales", content);
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
                return (false, 0, ErrorFrom(body, resp));

            var r = JsonSerializer.Deserialize<UpdatedResponse>(body, JsonOpts);
            // A literal "null" body deserializes to null, so the count falls back to 0.
            return (true, r?.Updated ?? 0, null);
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }

    public async Task<(bool ok, int upserted, string? error)> PushReceiptsAsync(List<MobileReceiptDto> receipts)
    {
        try
        {
            using var content = JsonContent(new ReceiptsRequest(receipts));
            using var resp = await _http.PutAsync("v1/shops/me/receipts", content);
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
                return (false, 0, ErrorFrom(body, resp));

            var r = JsonSerializer.Deserialize<UpsertedResponse>(body, JsonOpts);
            return (true, r?.Upserted ?? 0, null);
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }

    public async Task<(bool ok, string? error)> PushCreditAccountsAsync(List<MobileCreditAccountDto> accounts)
    {
        try
        {
            using var content = JsonContent(new AccountsRequest(accounts));
            using var resp = await _http.PutAsync("v1/shops/me/credit-accounts", content);
            // On success the body is not read, because these calls return only the flag.
            if (resp.IsSuccessStatusCode) return (true, null);
            var body = await resp.Content.ReadAsStringAsync();
            return (false, ErrorFrom(body, resp));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task<(bool ok, string? error)> PushLowStockAsync(List<MobileLowStockDto> items)
    {
        try
        {
            using var content = JsonContent(new LowStockRequest(items));
            using var resp = await _http.PutAsync("v1/shops/me/low-stock", content);
            if (resp.IsSuccessStatusCode) return (true, null);
            var body = await resp.Content.ReadAsStringAsync();
            return (false, ErrorFrom(body, resp));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Verilen e-posta icin mobil hesap olusturur.</summary>
    public async Task<(bool ok, string? error)> CreateMobileAccountAsync(string email)
    {
        try
        {
            using var content = JsonContent(new MobileAccountRequest(email));
            using var resp = await _http.PostAsync("v1/shops/me/mobile-account", content);
            if (resp.IsSuccessStatusCode) return (true, null);
            var body = await resp.Content.ReadAsStringAsync();
            return (false, ErrorFrom(body, resp));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Mevcut mobil hesabin sifresini sifirlar.</summary>
    public async Task<(bool ok, string? error)> ResetMobilePasswordAsync()
    {
        try
        {
            // The POST is sent with no request body at all.
            using var resp = await _http.PostAsync("v1/shops/me/mobile-account/reset", null);
            if (resp.IsSuccessStatusCode) return (true, null);
            var body = await resp.Content.ReadAsStringAsync();
            return (false, ErrorFrom(body, resp));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task<(bool ok, List<MobileDeviceDto> items, string? error)> GetDevicesAsync()
    {
        try
        {
            using var resp = await _http.GetAsync("v1/devices");
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return (false, new List<MobileDeviceDto>(), ErrorFrom(body, resp));

            // A "null" JSON body becomes an empty list, so items is never null in any return of
            // this method.
            var items = JsonSerializer.Deserialize<List<MobileDeviceDto>>(body, JsonOpts)
                        ?? new List<MobileDeviceDto>();
            return (true, items, null);
        }
        catch (Exception ex)
        {
            return (false, new List<MobileDeviceDto>(), ex.Message);
        }
    }

    public async Task<(bool ok, string? error)> DeleteDeviceAsync(Guid id)
    {
        try
        {
            // The id is placed in the path in its hyphenated form.
            using var resp = await _http.DeleteAsync($"v1/devices/{id}");
            if (resp.IsSuccessStatusCode) return (true, null);
            var body = await resp.Content.ReadAsStringAsync();
            return (false, ErrorFrom(body, resp));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Each call builds fresh content, which the caller's using disposes. The content type is
    /// application/json with a UTF-8 charset.
    /// </summary>
    private static StringContent JsonContent<T>(T value) =>
        new(JsonSerializer.Serialize(value, JsonOpts), Encoding.UTF8, "application/json");

    /// <summary>API hata govdesinden <see cref="ErrorResponse.Error"/> al; yoksa durum kodu.</summary>
    private static string ErrorFrom(string body, HttpResponseMessage resp)
    {
        try
        {
            var e = JsonSerializer.Deserialize<ErrorResponse>(body, JsonOpts);
            // For example, {"error":"Shop not found"} returns "Shop not found". Bodies such as {},
            // {"error":""} or "null" fall through to the status code.
            if (!string.IsNullOrWhiteSpace(e?.Error)) return e!.Error!;
        }
        catch (JsonException)
        {
            // Govde JSON degil; durum koduna dus.
        }

        // For example, a 404 whose body is an HTML page gives "HTTP 404".
        return $"HTTP {(int)resp.StatusCode}";
    }
}
