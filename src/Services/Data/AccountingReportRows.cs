/*
 * Immutable records holding accounting report rows: per-category totals, waste entries, and daily
 * revenue and profit points.
 */
namespace CybeZa.WPF.Services.Data;

public record CategoryBreakdownRow(string Category, decimal Revenue, decimal Profit, int Quantity);
public record WasteRow(string Date, string ProductName, int Quantity, decimal Cost, string Note, int ProductId);
public record DailyPoint(string Date, decimal Revenue, decimal Profit);
