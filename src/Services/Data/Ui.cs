namespace CybeZa.WPF.Services.Data;

/// <summary>Satış geçmişi ekranının görünen metinleri ve biçimleri.</summary>
public static class Ui
{
    public const string Day_StampClock = "dd.MM.yyyy HH:mm";
    public const string Day_DateOnly = "dd.MM.yyyy";
    public const string Day_EndOfDayStamp = CybeZa.WPF.Data.DateFormats.EndOfDaySuffix;
    public const string Day_PaymentJoiner = " + ";
    public const string Fn = "-";                       // boş hücre
    public const string InvoiceReceipt = "Satış";       // satış fişi
    public const string InvoiceSale = "İade";           // iade fişi
    public const string InvoiceReturned = "İade (iptal edildi)";
    public const string Invoice = "İade İptali";
    public const string InvoiceReturn = "Fatura";
    public const string Copy = "— KOPYA —";
}
