/*
 * One receipt row: name, quantity, unit price and line total.
 */
namespace CybeZa.WPF.Services.Printing;

public record ReceiptLine(string Name, int Qty, decimal UnitPrice, decimal LineTotal);
