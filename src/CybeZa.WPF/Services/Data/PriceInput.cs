using System.Globalization;

namespace CybeZa.WPF.Services.Data;

/// <summary>Kullanıcının yazdığı tutar ("12,50", "1.250,00"); boş ya da geçersizse null.</summary>
public static class PriceInput
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static decimal? TryParse(string? text)
        => decimal.TryParse((text ?? "").Trim(), NumberStyles.Number, Tr, out var v) ? v : null;
}
