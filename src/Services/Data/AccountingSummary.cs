/*
 * Immutable records that carry report data: an accounting summary of sales, costs, VAT, waste,
 * expenses and profit, top-product rows, and slow-moving stock rows with their last sale date.
 */
namespace CybeZa.WPF.Services.Data;

public record AccountingSummary(
    int SaleCount,
    decimal Revenue,
    decimal KnownCost,
    decimal GrossProfit,
    decimal MarginPercent,
    decimal VatTotal,
    decimal WasteCost,
    int ItemsWithUnknownCost,
    decimal ExpenseTotal,
    decimal NetProfit);

public record TopProductRow(
    int? ProductId,
    string Name,
    int Quantity,
    decimal Revenue,
    decimal Profit,
    bool CostKnown);

public record SlowMoverRow(
    int ProductId,
    string Name,
    string Category,
    int Stock,
    decimal StockValue,
    string LastSaleDate);
