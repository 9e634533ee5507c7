namespace CybeZa.WPF.Services.Fleet;

/// <summary>
/// Sektör — anahtar + görünen etiket. Kod içinde sabit liste.
/// </summary>
internal sealed record Sector(string Key, string Etiket);

/// <summary>Sabit sektör listesi.</summary>
internal static class Sectors
{
    /// <summary>Etiket çözümü — bilinmeyen key null.</summary>
    public static string? EtiketBul(string key)
    {
        // Null or empty keys return null without scanning the list.
        if (string.IsNullOrEmpty(key)) return null;
        // Exact, case-sensitive match, and the first hit wins. Hepsi is declared below this
        // method, but static initializers finish before any call, so the list is never null here.
        foreach (var s in Hepsi) if (s.Key == key) return s.Etiket;
        // Unknown keys yield null rather than a fallback label, so callers must handle the missing
        // label themselves.
        return null;
    }

    /// <summary>Statik liste; "Diğer" sonda.</summary>
    public static readonly IReadOnlyList<Sector> Hepsi =
    [
        new Sector("kirtasiye", "K\u0131rtasiye"),
        new Sector("eczane", "Eczane"),
        new Sector("market", "Market / Bakkal"),
        new Sector("kafe_restoran", "Kafe / Restoran"),
        new Sector("giyim", "Giyim"),
        new Sector("teknoloji", "Teknoloji / Elektronik"),
        new Sector("kitap", "Kitabevi"),
        new Sector("diger", "Di\u011fer"),
    ];
}

/// <summary>
/// İlk açılış sektör/mağaza adı sorma kararı.
/// </summary>
internal static class SetupOffer
{
    /// <summary>Client modunda asla; aksi halde sektör boşsa, mağaza adı boşsa
    /// ya da varsayılan mağaza adı duruyorsa sorulur.</summary>
    public static bool ShouldAsk(string? workMode, string? storeName, string? sector) =>
        workMode != "Client"
        && (string.IsNullOrWhiteSpace(sector)
            || string.IsNullOrWhiteSpace(storeName)
            || storeName == "DraleNia");
}

/// <summary>
/// Reklam adayı seçimi — saf karar, ağ/UI bağımsız test edilebilir.
/// FleetPulseService.PushAsync'in reklam dalı yalnızca IO'yu
/// (AdCache + AdWindow.Open) sarar.
/// </summary>
internal static class TazeReklamKarari
{
    /// <summary>
    /// Açılış yerleşimli, bu oturumda henüz gösterilmemiş ve sayaç kapısından
    /// (<see cref="AdCounter.GosterebilirMi"/>) geçen ilk reklam; yoksa null.
    /// </summary>
    public static FleetAd? Gosterilecek(
        IReadOnlyList<FleetAd> cevaptakiler,
        IReadOnlySet<long> buOturumdaGosterilen,
        string? sayacJson,
        DateOnly today)
        => cevaptakiler
            .FirstOrDefault(a => a.Placement == "acilis"
                                 && !buOturumdaGosterilen.Contains(a.Id)
                                 && AdCounter.GosterebilirMi(sayacJson, a.Id, today, a.Frequency, a.DailyCap));
}
