/*
 * Immutable supplier purchase row; the date is held as a string, not a DateTime.
 */
namespace CybeZa.WPF.ViewModels;

public record SupplierPurchaseRow(string Date, string DocTypeLabel, string InvoiceNo, decimal Total);
