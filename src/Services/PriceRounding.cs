namespace CybeZa.WPF.Services;

/// <summary>
/// Fiyat yuvarlama modları: kuruşa, tam liraya ya da ,90 ile biten fiyata.
/// </summary>
public static class PriceRounding
{
    public static decimal Apply(decimal price, RoundingMode mode) => mode switch
    {
        RoundingMode.None => decimal.Round(price, 2, MidpointRounding.AwayFromZero),
        RoundingMode.ToLira => decimal.Round(price, 0, MidpointRounding.AwayFromZero),
        RoundingMode.To90 => RoundTo90(price),
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Fiyatı, kendisinden küçük olmayan en yakın ,90 ile biten değere yükseltir;
    /// sıfır ve altı için 0 döner.
    /// </summary>
    private static decimal RoundTo90(decimal price)
    {
        if (price <= 0m)
            return 0m;

        decimal candidate = Math.Floor(price) + 0.90m;
        // For example, 12.95 gives 12.90, which is below, so it becomes 13.90; 12.90 stays 12.90;
        // 12.30 becomes 12.90.
        return candidate >= price ? candidate : candidate + 1.00m;
    }
}
