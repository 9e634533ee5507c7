/*
 * Returns the fixed Turkish labels printed on receipts and collection vouchers, each from a
 * parameterless method that returns a literal. The two title methods put three asterisks on either
 * side of a document title.
 */
namespace CybeZa.WPF.Services.Printing;

/// <summary>Fiş ve makbuz etiketleri (termal şerit, CP857 — ₺ yerine " TL").</summary>
public static class LocalizationSource
{
    /// <summary>
    /// This is only a culture name; none of the label methods here use it.
    /// </summary>
    public const string Tr = "tr-TR";

    public static string TitlePrefix() => "*** ";            // belge başlığı öncesi
    public static string TitleSuffix() => " ***";            // belge başlığı sonrası
    public static string ReceiptNo() => "Fiş No";
    public static string RelatedReceipt() => "İlgili Fiş";
    public static string Date() => "Tarih";
    /// <summary>
    /// The leading space is part of the text, so an amount printed directly before it reads "12,50
    /// TL".
    /// </summary>
    public static string Currency() => " TL";
    public static string VatRatePrefix() => "KDV %";
    public static string VatRateSuffix() => "";
    public static string Subtotal() => "Ara Toplam";
    public static string Discount() => "İndirim";
    public static string Minus() => "-";
    public static string Total() => "TOPLAM";
    public static string Payment() => "Ödeme";
    public static string Separator() => " ";               // ayraç; taşan satırda birleştirici
    public static string Received() => "Alınan";
    public static string Change() => "Para Üstü";
    public static string VoucherNo() => "Makbuz No";
    public static string CustomerPrefix() => "Müşteri: ";
    public static string Amount() => "Tutar";
    public static string PreviousBalance() => "Önceki Bakiye";
    public static string AmountPaid() => "Ödenen";
    public static string NewBalance() => "Yeni Bakiye";
    public static string CollectedBy() => "Tahsil Eden";
    public static string SignatureLine() => "İmza: ....................";
}
