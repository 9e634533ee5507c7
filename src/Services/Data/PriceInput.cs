using System.Globalization;

namespace CybeZa.WPF.Services.Data;

/// <summary>Kullanıcının yazdığı tutar ("12,50", "12.50", "1.250,00"); boş ya da geçersizse null.</summary>
public static class PriceInput
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Virgül varsa ondalık odur ve nokta binlik ayırıcıdır; yoksa nokta ondalıktır.</summary>
    public static decimal? TryParse(string? text)
    {
        var t = (text ?? "").Trim();
        // "1.250,00" parses with tr-TR as 1250.00, and "12.50" with the invariant culture as
        // 12.50. "1.250" has no comma, so it becomes 1.25. Blank or unparsable text gives null.
        return decimal.TryParse(t, NumberStyles.Number, t.Contains(',') ? Tr : CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
