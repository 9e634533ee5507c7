/*
 * Holds the sale-history screen's visible labels and date formats as constants; EndOfDaySuffix
 * forwards to DateFormats, and the rest are literals.
 */
namespace CybeZa.WPF.Services.Data;

/// <summary>Satış geçmişi ekranının görünen metinleri ve biçimleri.</summary>
public static class Ui
{
    public const string DateTimeFormat = "dd.MM.yyyy HH:mm";
    public const string DateOnlyFormat = "dd.MM.yyyy";
    public const string EndOfDaySuffix = CybeZa.WPF.Data.DateFormats.EndOfDaySuffix;
    public const string PaymentJoiner = " + ";
    public const string EmptyCell = "-";                   // boş hücre
    public const string TypeSale = "Satış";                // satış fişi
    public const string TypeReturn = "İade";               // iade fişi
    public const string TypeReturnCancelled = "İade (iptal edildi)";
    public const string TypeReturnCancel = "İade İptali";
    public const string TypeInvoice = "Fatura";
    /// <summary>
    /// This has the same text as Translations.CopyLabel but is a separate constant, so changing one
    /// leaves the other as it was.
    /// </summary>
    public const string Copy = "— KOPYA —";
}
