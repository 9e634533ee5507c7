/*
 * Defines two immutable positional records that carry already formatted text and decimal amounts
 * for a sales receipt and a payment voucher. They hold no logic. Trailing optional parameters
 * default to zero or null, so callers can leave them out.
 */
using System.Windows;

namespace CybeZa.WPF.Services.Printing;

/// <summary>POS fişi için environment-agnostic model.</summary>
public record ReceiptData(
    string  StoreName,
    string  StoreAddress,
    string  InvoiceNumber,
    string  DateText,
    IReadOnlyList<ReceiptLine> Lines,
    IReadOnlyList<VatLine>     VatBreakdown,
    decimal Total,
    string  PaymentType,
    decimal Paid,
    decimal Change,
    string  Footer,
    decimal Discount = 0m,
    string? Payment2Type = null,
    decimal Payment2Amount = 0m,
    string? DocTitle = null,
    string? RefText = null,
    string? CopyNote = null,
    string? PaymentLabel = null
);

/// <summary>
/// Stores Amount, PreviousBalance and NewBalance exactly as given. Nothing here computes NewBalance
/// from the other two amounts or checks that they agree.
/// </summary>
public record VoucherData(
    string  StoreName,
    string  StoreAddress,
    string  DocTitle,
    string  ReceiptNo,
    string  DateText,
    string  CustomerName,
    string  PaymentMethod,
    decimal Amount,
    decimal PreviousBalance,
    decimal NewBalance,
    string  CollectedBy,
    string  Footer,
    string? CopyNote = null,
    string? CancelNote = null
);
