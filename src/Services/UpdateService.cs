/*
 * Resolves the update feed address and reports the running version. A configured URL is trimmed
 * and upgraded from http to https only when its host is the official domain or one of its
 * subdomains. An empty URL falls back to FeedUrl. CurrentVersion is computed once from assembly
 * attributes.
 */
using System.Reflection;

namespace CybeZa.WPF.Services;

/// <summary>
/// Güncelleme sunucusunun adresini ayarlardan çözer.
/// </summary>
public static class UpdateDefaults
{
    /// <summary>Ayarlardaki adres boş kaldıysa başvurulan sabit adres.</summary>
    public const string FeedUrl = "https://dalnonix.com/updates";

    private const string OfficialHost = "dalnonix.com";

    public static string ResolveFeedUrl(AppSettings settings) =>
        ResolveFeedUrl(settings.UpdateUrl);

    /// <summary>
    /// Ayarlanmış adres boşsa varsayılan adrese döner.
    /// </summary>
    public static string ResolveFeedUrl(string? configuredUrl)
    {
        // A URL containing only whitespace counts as empty.
        if (!string.IsNullOrWhiteSpace(configuredUrl))
            return UpgradeOfficialHttp(configuredUrl!.Trim());

        return FeedUrl;
    }

    /// <summary>
    /// Resmi alandaki http adresini https'e çevirir; diğer adresler değişmez.
    /// </summary>
    public static string UpgradeOfficialHttp(string url)
    {
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return url;

        // The subdomain match requires a leading dot, so a host that merely ends with the same
        // letters does not match.
        bool isOfficial = uri.Host.Equals(OfficialHost, StringComparison.OrdinalIgnoreCase)
                       || uri.Host.EndsWith("." + OfficialHost, StringComparison.OrdinalIgnoreCase);

        // Only the scheme is replaced, and the rest of the string is copied unchanged.
        return isOfficial
            ? string.Concat("https://".AsSpan(), url.AsSpan("http://".Length))
            : url;
    }
}

/// <summary>
/// Uygulamanın çalışan sürümünü bildirir.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// A static initializer that is evaluated once.
    /// </summary>
    public static string CurrentVersion { get; } = GetCurrentVersion();

    private static string GetCurrentVersion()
    {
        Assembly asm = Assembly.GetExecutingAssembly();

        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(info))
        {
            // Drops build metadata after '+' but keeps any prerelease suffix. For example,
            // "2.1.0-beta+abc" becomes "2.1.0-beta".
            int plus = info.IndexOf('+');
            return plus >= 0 ? info.Substring(0, plus) : info;
        }

        var file = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

        if (!string.IsNullOrWhiteSpace(file))
            return file;

        // As a last resort, uses the three-part assembly version, or "0.0.0" when none exists.
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
