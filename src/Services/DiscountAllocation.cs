namespace CybeZa.WPF.Services;

/// <summary>
/// Fatura genel iskontosunu satırlara brüt tutarları oranında paylaştırır.
/// </summary>
public static class DiscountAllocation
{
    /// <summary>
    /// Rounds to cents, with halves away from zero: 2.345 → 2.35 and -2.345 → -2.35.
    /// </summary>
    private static decimal R(decimal tutar) => Math.Round(tutar, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Her satırın brüt tutarından, brüt tutarı oranındaki iskonto payı düşülmüş net tutarları
    /// döndürür. Yuvarlama farkı son satırda kapatılır; iskonto ≤ 0 ise brüt tutarlar aynen döner.
    /// </summary>
    public static IReadOnlyList<decimal> EffectiveTotals(IReadOnlyList<decimal> grossPerLine, decimal discount)
    {
        // The discount is rounded first, so 0.004 counts as no discount.
        discount = R(discount);
        var effective = new decimal[grossPerLine.Count];

        if (discount <= 0)
        {
            for (int i = 0; i < grossPerLine.Count; i++)
                effective[i] = grossPerLine[i];
            return effective;
        }

        decimal totalGross = grossPerLine.Sum();
        decimal running = 0m;

        for (int i = 0; i < grossPerLine.Count; i++)
        {
            decimal pay; // bu satırın alacağı toplam iskonto payı
            // The last line takes the remainder, so the shares sum exactly to the discount. 10.00
            // over three equal lines gives 3.33, 3.33 and 3.34.
            if (i == grossPerLine.Count - 1)
            {
                // Son satır: kalan iskontonun tamamı.
                pay = discount - running;
            }
            else
            {
                // With zero total gross, earlier lines get nothing and the last line takes the
                // whole discount.
                pay = totalGross == 0 ? 0m : R(discount * grossPerLine[i] / totalGross);
                running += pay;
            }
            // Only the share is rounded. Gross is used as given.
            effective[i] = grossPerLine[i] - pay;
        }

        return effective;
    }

    /// <summary>
    /// KDV dahil tutarın içindeki KDV payını verilen orana göre hesaplar.
    /// </summary>
    public static decimal VatOf(decimal effectiveGross, decimal vatRate)
        => R(effectiveGross * vatRate / (100m + vatRate));

    /// <summary>
    /// Satırlardan herhangi birinde satır iskontosu varsa her satırın net tutarından
    /// kendi iskontosu düşülür; yoksa fatura iskontosu satırlara paylaştırılır.
    /// </summary>
    public static IReadOnlyList<decimal> EffectiveForItems(
        IReadOnlyList<(decimal Gross, decimal Discount)> lines,
        decimal invoiceDiscount)
    {
        // Any nonzero line discount switches modes, and the invoice discount is then ignored
        // completely.
        if (lines.Any(l => R(l.Discount) > 0m))
        {
            var effective = new decimal[lines.Count];
            for (int i = 0; i < lines.Count; i++)
                effective[i] = R(lines[i].Gross) - R(lines[i].Discount);
            return effective;
        }
        return EffectiveTotals(lines.Select(l => l.Gross).ToList(), invoiceDiscount);
    }
}
