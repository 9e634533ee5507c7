using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace CybeZa.WPF.Services.Fleet;

// Yerel reklam gosterim/tiklama sayaci. Saf static — state JSON'unu ayristirir,
// karar verir ve arttirir; I/O yok.
internal static class AdCounter
{
    /// <summary>
    /// Entry fields serialize camelCase, while dictionary keys stay as the raw ad id.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    public static int BugunGosterim(string json, long adId, DateOnly today)
    {
        var dict = Parse(json);
        // An entry from another day counts as 0, so the daily limit resets when the date string
        // changes.
        return dict.TryGetValue(Key(adId), out var e) && e is not null && e.Date == Ymd(today) ? e.Imp : 0;
    }

    // her_acilis → her zaman; gunde_1 → gunde bir kez; gunde_n → gunde DailyCap
    // (yoksa 1) kez. Bilinmeyen frequency'de DailyCap varsa ona uyulur, yoksa gosterilir.
    public static bool GosterebilirMi(string json, long adId, DateOnly today, string? frequency, int? dailyCap) => frequency switch
    {
        "her_acilis" => true,
        "gunde_1" => BugunGosterim(json, adId, today) < 1,
        "gunde_n" => BugunGosterim(json, adId, today) < (dailyCap ?? 1),
        _ => dailyCap is { } c ? BugunGosterim(json, adId, today) < c : true,
    };

    // Yeni state JSON'unu doner. Parse basarisiz/bos → yeni sozluk.
    public static string GosterimEkle(string json, long adId, DateOnly today) => Artir(json, adId, today, 1, 0);

    // Tiklama: gunluk, reklam bazli.
    public static string TiklamaEkle(string json, long adId, DateOnly today) => Artir(json, adId, today, 0, 1);

    private static string Artir(string json, long adId, DateOnly today, int imp, int clk)
    {
        var dict = Parse(json);
        var k = Key(adId);
        var ymd = Ymd(today);

        // An entry with an older date is replaced, not added to. With 3 impressions stored
        // yesterday, one call today stores 1.
        var cur = dict.TryGetValue(k, out var e) && e is not null && e.Date == ymd
            ? e
            : new FleetAdImpressionEntry(0, 0, ymd);

        dict[k] = new FleetAdImpressionEntry(cur.Imp + imp, cur.Clk + clk, ymd);
        return JsonSerializer.Serialize(dict, JsonOpts);
    }

    // null/bos/bozuk → yeni sozluk (sayac kaybi sessiz).
    private static Dictionary<string, FleetAdImpressionEntry> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        // Corrupt or null state resets every ad's counts, so capped ads may be shown again that
        // day.
        try { return JsonSerializer.Deserialize<Dictionary<string, FleetAdImpressionEntry>>(json, JsonOpts) ?? []; }
        catch { return []; }
    }

    // CultureInfo.InvariantCulture → kulturden bagimsiz, saf rakam key.
    private static string Key(long adId) => adId.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Dates are compared as these strings by exact equality.
    /// </summary>
    private static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd");
}
