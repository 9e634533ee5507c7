using System.Linq;

namespace CybeZa.WPF.Services;

/// <summary>
/// Güncelleme adresini kaydetmeden önce temizler: boşluk içeren adresleri reddeder,
/// protokol yoksa <c>https://</c> ekler, yalnız http/https kabul eder ve sondaki
/// <c>/</c> işaretlerini kırpar.
/// </summary>
public static class UpdateUrlSanitizer
{
    public static bool TrySanitize(string? raw, out string sanitized, out string? error)
    {
        // A null input is treated like an empty one.
        sanitized = (raw ?? "").Trim();
        error = null;

        if (sanitized.Length == 0)
            return true; // boş sorun değil — kullanıcı temizlemek isteyebilir

        // This check runs before the scheme prefix is added, so inner spaces are rejected instead
        // of being carried into the URL.
        if (sanitized.Any(char.IsWhiteSpace))
        {
            error = "Güncelleme adresi boşluk içeremez.";
            return false;
        }

        // Only the text before the first "://" counts as the scheme.
        int idx = sanitized.IndexOf("://", StringComparison.Ordinal);
        if (idx < 0)
        {
            sanitized = "https://" + sanitized;
        }
        else
        {
            // Yalnız https ve http kabul edilir.
            string proto = sanitized[..idx].ToLowerInvariant();
            if (proto != "https" && proto != "http")
            {
                error = $"'{proto}://' protokolü id desteklenmiyor; yalnız HTTPS sınanabilir.";
                return false;
            }
        }

        sanitized = sanitized.TrimEnd('/');
        if (!Uri.TryCreate(sanitized, UriKind.Absolute, out _))
        {
            error = "Adreste okunamayan bir bölüm var; tam URL olarak kontrol et.";
            return false;
        }

        // This runs last, so it only ever receives a parsed absolute URL without trailing slashes.
        sanitized = UpdateDefaults.UpgradeOfficialHttp(sanitized);
        return true;
    }
}
