/*
 * Computes a sale's totals from cart lines. Each line total is rounded to two decimals, discounts
 * are spread across the lines by DiscountAllocation, and VAT is taken from each discounted line
 * amount and summed per rate. If any line has a positive discount, the general discount is neither
 * clamped nor checked, and the reported discount is the sum of the line discounts. The breakdown
 * is ordered by ascending rate because it comes from a SortedDictionary.
 */
namespace CybeZa.WPF.Services;



using CybeZa.WPF.Models;



/// <summary>Bir KDV dilimi: oran, indirim sonrası tutar ve KDV tutarı.</summary>

public readonly record struct VatLine(decimal Rate, decimal Gross, decimal Vat);



/// <summary>

/// Satış toplamı sonucu.

/// </summary>

public readonly record struct SalesTotalsResult(

    decimal Total,                          // Net ödenecek: GrossTotal - Discount

    decimal VatTotal,

    IReadOnlyList<VatLine> Breakdown,

    decimal Discount,

    decimal GrossTotal,

    IReadOnlyList<decimal> LineNet);        // satır başına indirim sonrası tutar (KDV matrahı)



/// <summary>

/// Toplam hesaplayıcı: yuvarla → her satıra indirim dağıt (sonuç net) → KDV'yi net

/// üzerinden çıkar.

/// </summary>

public static class SalesTotals

{

    public static SalesTotalsResult Compute(IEnumerable<CartLineModel> lines, decimal discount = 0m)

    {

        // Reuses an input that is already an indexable list, so a lazy sequence is enumerated only
        // once.
        var items = lines as IReadOnlyList<CartLineModel> ?? lines.ToList();

        discount = decimal.Round(discount, 2, MidpointRounding.AwayFromZero);



        List<decimal> lineTotals = items.Select(l => decimal.Round(l.LineTotal, 2, MidpointRounding.AwayFromZero)).ToList();

        decimal rawTotal = lineTotals.Sum();

        var lineDiscounts = items.Select(l => l.LineDiscount).ToList();

        // A single positive line discount switches the calculation to per-line discounts.
        bool manual = lineDiscounts.Any(d => d > 0m);

        if (!manual)

        {

            // A negative general discount becomes zero; one above the raw total throws, for
            // example 150 against 100.
            if (discount < 0) discount = 0;

            if (discount > rawTotal)

                throw new InvalidOperationException("Genel indirim, toplamı aşamaz.");

        }

        var eff = DiscountAllocation.EffectiveForItems(lineTotals.Zip(lineDiscounts, (t, d) => (t, d)).ToArray(), discount);



        var buckets = new SortedDictionary<decimal, (decimal Gross, decimal Vat)>();

        for (int i = 0; i < items.Count; i++)

        {

            CartLineModel line = items[i];

            decimal lineVat = DiscountAllocation.VatOf(eff[i], line.VatRate);

            // For a rate not seen yet, cur stays (0, 0), so the first line starts that bucket.
            buckets.TryGetValue(line.VatRate, out var cur);

            buckets[line.VatRate] = (cur.Gross + eff[i], cur.Vat + lineVat);

        }



        var breakdown = buckets.Select(kv => new VatLine(kv.Key, kv.Value.Gross, kv.Value.Vat)).ToList();

        decimal vatTotal = breakdown.Sum(b => b.Vat);

        decimal totalDiscount = manual ? lineDiscounts.Sum() : discount;

        // Example: a raw total of 100 with a discount of 10 gives a Total of 90.
        return new SalesTotalsResult(rawTotal - totalDiscount, vatTotal, breakdown, totalDiscount, rawTotal, eff);

    }

}
