/*
 * Constants for the texts the code writes to, or matches in, text columns. Several classes
 * re-export the same literal under other names, so each meaning keeps one spelling. A change to a
 * base constant carries over to all of its aliases.
 */
namespace CybeZa.WPF.Data;

// Veritabanında saklanan metin değerleri: her anlam için tek değer (yazanın ya da seed'in yazdığı).

/// <summary>product_prices.price_type.</summary>
public static class PriceTypes
{
    /// <summary>
    /// Sales stores retail and Purchase stores Alış; price rows are found by exact match on these
    /// texts.
    /// </summary>
    public const string Sales = "retail";
    public const string Purchase = "Alış";
}

public static class ProductConstants
{
    /// <summary>
    /// An alias of PriceTypes.Sales; ProductPriceType.Selling below is another.
    /// </summary>
    public const string PriceTypeSales = PriceTypes.Sales;
}

public static class ProductPriceType
{
    public const string Selling = PriceTypes.Sales;
}

/// <summary>invoices.invoice_type.</summary>
public static class InvoiceTypes
{
    /// <summary>
    /// Base literals for invoice_type. InvoiceClassification, InvoiceType,
    /// AppConstants.InvoiceTypes and LedgerEntryKind all point back to these.
    /// </summary>
    public const string Satis = "sale";
    public const string Iade = "return";
    public const string IadeIptal = "return_cancel";
}

public static class InvoiceClassification
{
    public const string SalesReceipt = InvoiceTypes.Satis;
}

/// <summary>Günlük raporun üç fatura grubu: satış, iade (eksi) ve iade iptali (artı).</summary>
public static class InvoiceType
{
    public const string Sales = InvoiceTypes.Satis;
    public const string Return = InvoiceTypes.Iade;
    public const string ReturnCancel = InvoiceTypes.IadeIptal;
}

/// <summary>invoices.payment_type / payment2_type.</summary>
public static class InvoicePayment
{
    public const string Nakit = "Nakit";
    /// <summary>
    /// The constant named Vadeli stores the text Veresiye.
    /// </summary>
    public const string Vadeli = "Veresiye";
}

/// <summary>customer_ledger.entry_type: borç bakiyeyi artırır, alacak azaltır.</summary>
public static class LedgerEntryType
{
    public const string Debit = "debit";
    public const string Credit = "credit";
}

public static class LedgerEntryTypes
{
    public const string Debt = LedgerEntryType.Debit;
    /// <summary>
    /// A payment is written as a credit entry, which per the summary above lowers the balance.
    /// </summary>
    public const string Payment = LedgerEntryType.Credit;
}

/// <summary>customer_ledger.entry_kind; iade mahsubu iade fatura türünü yazar.</summary>
public static class LedgerEntryKind
{
    /// <summary>
    /// The return offset kinds reuse the invoice type texts return and return_cancel.
    /// </summary>
    public const string ReceivableOffset = InvoiceTypes.Iade;
    public const string ReceivableOffsetReversal = InvoiceTypes.IadeIptal;
    public const string Reversal = "reversal";
    public const string OpeningBalance = "opening";
    public const string OpeningBalanceReversal = "opening_reversal";
}

/// <summary>movement_types.code.</summary>
public static class MovementTypeCodes
{
    public const string Purchase = "PURCHASE";
    public const string Correction = "CORRECTION";
    /// <summary>
    /// Spoilage is stored as WASTE in the code column and as Fire in the name column.
    /// </summary>
    public const string Spoilage = "WASTE";
}

/// <summary>movement_types.name.</summary>
public static class MovementGroups
{
    /// <summary>
    /// Same text as PriceTypes.Purchase, but stored in a different column.
    /// </summary>
    public const string Purchase = "Alış";
    public const string Correction = "Düzeltme";
    public const string Spoilage = "Fire";
}

public static class DateFormats
{
    public const string AppDateTime = "yyyy-MM-dd HH:mm:ss";
    public const string DateTimeErp = AppDateTime;
    /// <summary>
    /// Appending this to a yyyy-MM-dd day gives the last second of that day in AppDateTime form,
    /// which works as an inclusive upper bound in text comparisons.
    /// </summary>
    public const string EndOfDaySuffix = " 23:59:59";
}

public static class AppConstants
{
    public static class Dates
    {
        public const string EndOfDaySuffix = DateFormats.EndOfDaySuffix;
    }

    public static class InvoiceTypes
    {
        public const string Sale = Data.InvoiceTypes.Satis;
        public const string SalesReturn = Data.InvoiceTypes.Iade;
        /// <summary>Hiç yazılmayan hizmet faturası türü.</summary>
        public const string Service = "service";
    }

    public static class MovementTypes
    {
        public const string Waste = MovementTypeCodes.Spoilage;
    }

    /// <summary>Consumer maliyet temelidir (alış fiyatı); General yedek fiyattır (satış fiyatı).</summary>
    public static class PriceTypes
    {
        /// <summary>
        /// Consumer resolves to Alış and General resolves to retail.
        /// </summary>
        public const string Consumer = Data.PriceTypes.Purchase;
        public const string General = Data.PriceTypes.Sales;
    }

    public static class Ui
    {
        public const string Uncategorized = "Kategorisiz";
        public const string Unknown = "Bilinmiyor";
    }
}
