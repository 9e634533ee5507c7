/*
 * Immutable product search hit whose price, stock, category, service flag, barcode and VAT rate
 * are fixed at creation.
 */
namespace CybeZa.WPF.Models;

public class ProductSearchResultModel
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public decimal Price { get; init; }
    public int Stock { get; init; }
    public string Category { get; init; } = "";
    public required string Initials { get; init; }
    public bool IsService { get; init; }
    /// <summary>
    /// Barcode defaults to empty but may still be set to null.
    /// </summary>
    public string? Barcode { get; init; } = "";

    /// <summary>
    /// Ürünün KDV oranı (%); sepete eklenirken satıra taşınır.
    /// </summary>
    public decimal VatRate { get; init; } = 20;
}
