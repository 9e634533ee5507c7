using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CybeZa.WPF.Services.Fleet;

// Reklam gorsel onbellegi: gorselleri yerel klasore indirir ve yerel yolunu verir.
internal sealed class AdCache
{
    /// <summary>
    /// This is 1,048,576 bytes. It is checked against Content-Length and again against the bytes
    /// actually read.
    /// </summary>
    private const long MaxBytes = 1024 * 1024; // 1 MB — gorsel boyut limiti

    private readonly string _adsDir;
    private readonly HttpMessageHandler? _handler;

    // handler: yalniz test (sahte HTTP) — production'da null.
    public AdCache(string adsDir, HttpMessageHandler? handler = null)
    {
        _adsDir = adsDir;
        _handler = handler;
    }

    // Reklamlarin gorselini yoksa indirir. imageUrl mutlak ya da goreli olabilir;
    // goreli ise MobileSyncUrl on eki eklenir. Hatalar sessizce yutulur.
    public async Task EnsureCachedAsync(IReadOnlyList<FleetAd> ads)
    {
        if (ads is null || ads.Count == 0) return;

        // The base URL is read from settings at most once per call. The client is created only
        // when a download is needed.
        string? baseUrl = null;
        HttpClient? http = null;
        try
        {
            foreach (var ad in ads)
            {
                try
                {
                    if (ad is null || string.IsNullOrWhiteSpace(ad.ImageUrl)) continue;

                    var target = TargetPath(ad.ImageUrl);
                    // The file name depends only on the URL, so the same URL is never fetched
                    // again, even if the server content changes.
                    if (target is null || File.Exists(target)) continue; // onbellek isabeti: tekrar inmez

                    var full = ToFullUrl(ad.ImageUrl, ref baseUrl);
                    if (full is null) continue;

                    http ??= CreateClient();
                    await DownloadAsync(http, full, target);
                }
                catch
                {
                    // hata — sonraki reklama gec. UI'ya asla firlat.
                }
            }
        }
        finally
        {
            http?.Dispose();
        }
    }

    // Cache'te gorseli varsa mutlak yol; yoksa null.
    public string? YerelYol(FleetAd ad)
    {
        if (ad is null || string.IsNullOrWhiteSpace(ad.ImageUrl)) return null;
        try
        {
            var target = TargetPath(ad.ImageUrl);
            return target is not null && File.Exists(target) ? target : null;
        }
        catch
        {
            return null;
        }
    }

    private HttpClient CreateClient()
    {
        // disposeHandler is false so that disposing the client after each call leaves the injected
        // handler usable.
        var http = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(10);
        return http;
    }

    // Basarisiz yanit, asiri boyut veya bos govde sessizce atlanir;
    // dosya once .tmp'ye yazilip yerine tasinir.
    private static async Task DownloadAsync(HttpClient http, string url, string target)
    {
        // Reading headers first lets an oversized Content-Length be rejected before the body is
        // read.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!resp.IsSuccessStatusCode) return;

        // Boyut limiti (ucuz on-kontrol): Content-Length limiti asiyorsa atla.
        if (resp.Content.Headers.ContentLength is { } len && len > MaxBytes) return;

        // Ust sinirli oku ve uzunlugu dogrula.
        await resp.Content.LoadIntoBufferAsync(MaxBytes);
        // Content-Length may be absent, so the length is checked again here. Buffering past the
        // limit throws, and the caller's catch swallows it.
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        if (bytes.Length == 0 || bytes.Length > MaxBytes) return;

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Writing to .tmp first means a failed write never leaves a target file that File.Exists
        // would count as cached.
        var tmp = target + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes);
        File.Move(tmp, target, overwrite: true);
    }

    // Mutlak http(s) url oldugu gibi; goreli yol <MobileSyncUrl> ile birlesir.
    private static string? ToFullUrl(string imageUrl, ref string? baseUrl)
    {
        if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return uri.ToString();
        }

        baseUrl ??= LoadBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;

        return baseUrl.Trim().TrimEnd('/') + "/" + imageUrl.TrimStart('/');
    }

    // Sunucu base'i — AppSettings.MobileSyncUrl.
    private static string LoadBaseUrl()
    {
        // Any settings failure gives an empty base, so every relative image URL is skipped.
        try { return SettingsService.Load().MobileSyncUrl ?? ""; }
        catch { return ""; }
    }

    // <adsDir>/<url hash>.<ext> mutlak yol.
    private string? TargetPath(string imageUrl)
    {
        try
        {
            var ext = SafeExtension(imageUrl);
            var name = ShortHash(imageUrl) + ext;
            return Path.Combine(_adsDir, name);
        }
        catch
        {
            return null;
        }
    }

    private static string ShortHash(string s)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        // The name is the first 8 bytes of the SHA-256 as 16 lowercase hex characters.
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    // URL'den uzanti: nokta sonrasi 1-5 harf/rakam — degilse ".img".
    private static string SafeExtension(string imageUrl)
    {
        // For example, "a/b.PNG?v=2" gives ".png" and "x.abcdef" gives ".img".
        var pathOnly = imageUrl.Split('?', '#')[0].TrimEnd('/');
        var ext = Path.GetExtension(pathOnly);
        var core = ext.Length > 1 ? ext[1..] : "";
        return core.Length is > 0 and <= 5 && core.All(char.IsLetterOrDigit)
            ? ext.ToLowerInvariant()
            : ".img";
    }
}
