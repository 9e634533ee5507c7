/*
 * Declares immutable record shapes for one day's sales summary: required totals, receipt count and
 * payment split, with every further breakdown optional and null when absent.
 */
namespace CybeZa.WPF.Services.Mobile;

public record MobileDayDto(
    string Date,
    decimal Gross,
    int ReceiptCount,
    decimal RefundTotal,
    Dictionary<string, decimal> Payments,
    List<MobileTopProductDto>? TopProducts = null,
    Dictionary<string, decimal>? Categories = null,
    decimal? ReceivablesTotal = null,
    decimal? CollectionsTotal = null,
    decimal? ExpensesTotal = null,
    int? LowStockCount = null,
    List<decimal>? Hourly = null,
    Dictionary<string, decimal>? ExpenseCategories = null);

public record MobileTopProductDto(string Name, int Qty, decimal Gross);
