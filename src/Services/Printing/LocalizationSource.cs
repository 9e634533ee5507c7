namespace CybeZa.WPF.Services.Printing;

/// <summary>Fiş ve makbuz etiketleri (termal şerit, CP857 — ₺ yerine " TL").</summary>
public static class LocalizationSource
{
    public const string Tr = "tr-TR";

    public static string Rcpt1() => "*** ";            // belge başlığı öncesi
    public static string Rcpt2() => " ***";            // belge başlığı sonrası
    public static string Rcpt3() => "Fiş No";
    public static string Rcpt4() => "İlgili Fiş";
    public static string Rcpt5() => "Tarih";
    public static string Rcpt6() => " TL";
    public static string Rcpt7() => "KDV %";
    public static string Rcpt8() => "";
    public static string Rcpt9() => "Ara Toplam";
    public static string Rcpt10() => "İndirim";
    public static string Rcpt11() => "-";
    public static string Rcpt12() => "TOPLAM";
    public static string Rcpt13() => "Ödeme";
    public static string Rcpt14() => " ";               // ayraç; taşan satırda birleştirici
    public static string Rcpt15() => "Alınan";
    public static string Rcpt16() => "Para Üstü";
    public static string Rcpt17() => "Makbuz No";
    public static string Rcpt18() => "Müşteri: ";
    public static string Rcpt19() => "Tutar";
    public static string Rcpt20() => "Önceki Bakiye";
    public static string Rcpt21() => "Ödenen";
    public static string Rcpt22() => "Yeni Bakiye";
    public static string Rcpt23() => "Tahsil Eden";
    public static string Rcpt24() => "İmza: ....................";
}
