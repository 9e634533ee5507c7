namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Toplu fiyat değiştirme yeni fiyat hesabı (saf fonksiyon).
/// final = yuvarla(hesapla(eski)) → tam fiyatın 2 ondalığı sözleşmesi korunur.
/// Hata durumunda NewPrice null + Error dolu (sessiz 0 YOK).
/// </summary>
public record BulkPriceResult(decimal? NewPrice, string? Error);

public static class BulkPriceCalc
{
    /// <summary>Kullanıcı parametresini (mod + değer) eski fiyata uygular; özel yuvarlama modunda yuvarlar.
    /// Sonuç sıfır/negatifse "geçersiz" işaretler (tam fiyat her zaman pozitif beklenir).</summary>
    public static BulkPriceResult Compute(decimal oldPrice, PriceChangeMode mode, decimal parameter, RoundingMode rounding, decimal? manualPrice = null)
    {
        decimal candidate;
        switch (mode)
        {
            case PriceChangeMode.Percent:
                // Example: 100 with parameter 10 gives 110 before rounding. Parameter -100 gives
                // 0, which is then rejected as non-positive.
                candidate = oldPrice + oldPrice * parameter / 100m;
                candidate = PriceRounding.Apply(candidate, rounding);
                break;
            case PriceChangeMode.Amount:
                candidate = oldPrice + parameter;
                candidate = PriceRounding.Apply(candidate, rounding);
                break;
            case PriceChangeMode.Manual:
                // Manual mode ignores parameter and rounding and rounds to 2 decimals away from
                // zero, so 12.345 becomes 12.35.
                if (manualPrice is null) return new BulkPriceResult(null, "Yeni fiyat sayısal olmalı.");
                candidate = decimal.Round(manualPrice.Value, 2, MidpointRounding.AwayFromZero);
                break;
            default:
                // An unknown mode throws instead of returning an Error result.
                throw new ArgumentOutOfRangeException(nameof(mode));
        }
        // The check runs after rounding, so a value that rounds down to 0 is also rejected.
        return candidate > 0m
            ? new BulkPriceResult(candidate, null)
            : new BulkPriceResult(null, "Yeni fiyat sıfır veya negatif.");
    }
}

/// <summary>Filtre sorgusu sonuç satırı (ürün listesi).</summary>
public record BulkPriceCandidate(int ProductId, string Name, string? Barcode, string? Category, decimal RetailPrice);

/// <summary>Uygulanacak hesaplanan fiyat satırı.</summary>
public record BulkPriceApplyLine(int ProductId, decimal NewPrice);
