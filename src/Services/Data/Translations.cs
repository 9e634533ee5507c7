/*
 * Gathers the fixed text for the return and return-cancel workflow: payment names, date formats,
 * document-number prefixes, stock-movement codes and names, validation messages, and fragments
 * that are joined into slip and ledger notes. A few values forward to constants in CybeZa.WPF.Data
 * and the rest are literals.
 */
namespace CybeZa.WPF.Services.Data;

/// <summary>İade / iade iptali metinleri, belge önekleri ve biçimleri (ReturnService).</summary>
public static class Translations
{
    // Ödeme adları — satış ekranının etiketleriyle aynı olmalı.
    public const string PaymentAccount = CybeZa.WPF.Data.InvoicePayment.Vadeli;
    /// <summary>
    /// Both forward to InvoicePayment constants. Const values are copied into each using assembly
    /// at build time, so a change there reaches these only after a rebuild.
    /// </summary>
    public const string PaymentCash = CybeZa.WPF.Data.InvoicePayment.Nakit;

    public const string FormatIsoDateTime = CybeZa.WPF.Data.DateFormats.AppDateTime;
    /// <summary>
    /// yyyyMMdd gives eight zero-padded digits with the year first, so strings in this form sort in
    /// date order.
    /// </summary>
    public const string FormatDatePrefixYmd = "yyyyMMdd";

    /// <summary>
    /// The return prefix "IA-" and the return-cancel prefix "IP-" differ in their second letter, so
    /// the two kinds of number can be told apart by their prefix alone.
    /// </summary>
    public const string ReturnInvoiceNumberPrefix = "IA-";
    public const string ReturnInvoiceNumberSeparator = "-";
    public const string ReturnCancelPrefix = "IP-";

    /// <summary>
    /// The movement codes are uppercase ASCII, while the names beside them are the Turkish texts
    /// that users see.
    /// </summary>
    public const string MovementReturnCode = "RETURN";
    public const string MovementReturnName = "Müşteri İadesi";
    public const string MovementReturnCancelCode = "RETURN_CANCEL";
    public const string MovementReturnCancelName = "İade İptali";

    public const string ReturnEmpty = "İade edilecek kalem seçilmedi.";
    public const string ReturnLineQtyInvalid = "İade adedi 0'dan büyük olmalı.";
    public const string ReturnParentNotFound = "İade edilecek satış bulunamadı.";
    public const string ReturnParentNotSale = "Yalnızca satış fişi iade edilebilir.";
    public const string ReturnLineUnknownItem = "Kalem bu satışa ait değil.";
    /// <summary>
    /// These fragments carry their own leading and trailing spaces. For example, prefix + "Kalem" +
    /// limit + "3" reads "İade adedi fazla: Kalem — en fazla 3".
    /// </summary>
    public const string ReturnLineQtyOverPrefix = "İade adedi fazla: ";
    public const string ReturnLineQtyOverLimit = " — en fazla ";

    public const string ReturnSlipPrefix = "İade ";
    public const string ReturnParentOf = " (satış ";
    public const string ReturnRefSuffix = ")";
    public const string ReturnLedgerSplitPrefix = "Veresiye: ";
    public const string ReturnLedgerSplitMiddle = " borçtan düşüldü, ";
    public const string ReturnLedgerSplitSuffix = " nakit iade edildi";
    public const string ReturnLedgerCredit = "Müşterinin veresiye borcundan düşüldü";
    public const string ReturnCashOnly = "Nakit iade edildi";

    public const string ReturnNotFound = "İade fişi bulunamadı.";
    public const string ReturnNotAReturn = "Bu belge bir iade fişi değil.";
    public const string InvoiceNumberFallback = "Fiş";
    public const string ReturnDisplayNormal = "";
    public const string ReturnDisplayCancelled = " — İPTAL";
    public const string CopyLabel = "— KOPYA —";
    public const string ReturnSlipTitle = "İADE FİŞİ";

    public const string CancelReturnNotAReturn = "Yalnızca iade fişi iptal edilebilir.";
    public const string CancelReturnSlipAlreadyCancelled = "Bu iade zaten iptal edilmiş.";
    public const string ReturnCancelNotePrefix = "İade iptali: ";
    public const string ReturnLedgerReversalRefPrefix = "İade iptali ";
    public const string ReturnLedgerReversalRefParent = " (iade ";
    public const string ReturnLedgerReversalSplitMiddle = " borca geri yazıldı, ";
    public const string ReturnLedgerReversalSplitSuffix = " nakit geri alınmalı";
    public const string ReturnLedgerReversalCredit = "Müşterinin veresiye borcuna geri yazıldı";
    public const string ReturnLedgerReversalNone = "Nakit iade — cari hareketi yok";
}
