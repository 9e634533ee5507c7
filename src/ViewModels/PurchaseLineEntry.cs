/*
 * Immutable purchase line whose Total multiplies Quantity by UnitCost.
 */
namespace CybeZa.WPF.ViewModels;

public record PurchaseLineEntry(int ProductId, string ProductName, int Quantity, decimal UnitCost)
{
    public decimal Total => Quantity * UnitCost;
}
