/*
 * Checks a user-entered update address. The address is sanitized, the release manifest under it is
 * downloaded with a five-second timeout, and the highest version listed there is reported. Network
 * and parse failures in ProbeAsync come back as a tuple with Ok false and a short Turkish message
 * rather than as exceptions. That message is chosen directly from the HTTP status or produced by
 * RootMessage from the exception chain.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace CybeZa.WPF.Services;

/// <summary>
/// Güncelleme adresinin erişilebilir olduğunu ve geçerli bir sürüm yayımladığını sınar.
/// </summary>
public class UpdateSourceTester
{
    /// <summary>Velopack'in yayın listesi dosyası.</summary>
    internal const string ManifestFileName = "releases.win.json";

    private readonly HttpClient _http;

    /// <summary>Handler verilmezse varsayılan <see cref="HttpClient"/> kullanılır.</summary>
    public UpdateSourceTester(HttpMessageHandler? handler = null)
    {
        // A supplied handler replaces the default network stack for every request this instance
        // sends.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // When the timeout is exceeded the request ends in a TaskCanceledException, which
        // RootMessage reports as a timeout.
        _http.Timeout = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Adresi temizler, yayın listesini indirir ve içinde bulunan en yüksek sürümü döndürür.
    /// </summary>
    public async Task<(bool Ok, string? Version, string? Error)> ProbeAsync(string rawUrl)
    {
        string sanitized;
        string? sanitizeError;
        if (!UpdateUrlSanitizer.TrySanitize(rawUrl, out sanitized, out sanitizeError))
            return (false, null, sanitizeError);
        // The sanitizer accepts an empty address as valid, so probing must reject it separately.
        if (sanitized.Length == 0)
            return (false, null, "Adres boş.");

        try
        {
            using HttpResponseMessage response = await _http.GetAsync(sanitized + "/" + ManifestFileName);
            // A 404 is reported separately because it means the host answered but has no manifest
            // at that path.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (false, null, "Adreste güncelleme dosyaları bulunamadı.");
            if (!response.IsSuccessStatusCode)
                return (false, null, $"Sunucu {(int)response.StatusCode} döndürdü.");

            string manifest = await response.Content.ReadAsStringAsync();
            string? best = HighestVersion(manifest);
            return best is null
                ? (false, null, "Dosyalar bulundu ama tanınan bir sürüm içermiyor.")
                : (true, best, null);
        }
        catch (Exception ex)
        {
            // Every exception from the request or body read ends here and is reduced to one short
            // message.
            return (false, null, RootMessage(ex));
        }
    }

    /// <summary>
    /// Yayın listesindeki varlıklardan en yüksek sürümü seçer; karşılaştırmada yalnız
    /// <c>-</c> ve <c>+</c> öncesindeki çekirdek sürüm kullanılır. JSON okunamazsa null döner.
    /// </summary>
    internal static string? HighestVersion(string manifestJson)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(manifestJson);
            // Velopack formatı üst düzeyde { "Assets": [ { "Version": "2.0.31" } ] } taşır.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("Assets", out JsonElement assets)
                || assets.ValueKind != JsonValueKind.Array)
                return null;

            string? best = null;
            Version? bestCore = null;
            foreach (JsonElement asset in assets.EnumerateArray())
            {
                if (asset.ValueKind != JsonValueKind.Object
                    || !asset.TryGetProperty("Version", out JsonElement versionElement)
                    || versionElement.ValueKind != JsonValueKind.String)
                    continue;

                string full = versionElement.GetString()!;
                // Only the text before the first '-' or '+' is compared, so "2.1.0-beta+5" ranks
                // as 2.1.0. Version.TryParse needs at least two parts, so an entry like "2" is
                // skipped.
                string core = full.Split('-', '+')[0];
                // The comparison is strictly greater, so among equal cores (e.g. "2.0.31-beta" and
                // "2.0.31") the first listed wins and its full string is returned.
                if (Version.TryParse(core, out Version? v) && (bestCore is null || v > bestCore))
                {
                    bestCore = v;
                    best = full;
                }
            }
            // This is null when no entry had a parseable version.
            return best;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>İstisnayı kullanıcıya gösterilecek kısa bir metne çevirir.</summary>
    internal static string RootMessage(Exception ex)
    {
        // The chain is walked from the outermost exception inward, and the first exception
        // matching any case decides the message. Within one exception, the DNS cases come before
        // the status and connection cases.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData }:
                case HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }:
                    return "Alan adı çözümlenemedi (DNS)";
                case HttpRequestException { StatusCode: HttpStatusCode.NotFound }:
                    return "Adreste güncelleme dosyaları bulunamadı.";
                case HttpRequestException { StatusCode: not null } hre:
                    return $"Sunucu {(int)hre.StatusCode!.Value} döndürdü.";
                case HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError }:
                    return "Bağlantı kurulamadı";
                case TimeoutException or TaskCanceledException:
                    return "Zaman aşımına uğradı";
                case JsonException:
                    return "Dosya okunamadı";
            }
        }

        // If nothing in the chain matches, the outermost message is flattened to one line and cut
        // to 120 characters plus an ellipsis.
        string message = ex.Message.ReplaceLineEndings(" ").Trim();
        return message.Length <= 120 ? message : message[..120] + "…";
    }
}
