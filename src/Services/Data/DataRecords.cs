/*
 * Defines immutable product records: ProductRow carries what POS and list views show, deriving
 * barcode text, image flags and stock status from its fields, while ProductDetail holds the fuller
 * field set used when editing.
 */
namespace CybeZa.WPF.Services.Data;

/// <summary>
/// POS ve liste gösterimi için ürün kaydı.
/// </summary>
public record ProductRow(
    int Id,
    string Name,
    string? Barcode,
    string? Category,
    int Quantity,
    decimal Price,
    decimal VatRate,
    bool IsService,
    int? QuickKey,
    bool PosVisible = true,
    string? ImagePath = null,
    bool IsFavorite = false,
    int MinStock = 0,
    int SecondaryBarcodeCount = 0)
{
    /// <summary>
    /// With Barcode "123" and two secondary barcodes this gives "123 (+2)"; with none and a null
    /// Barcode it gives "—".
    /// </summary>
    public string BarcodeDisplay => SecondaryBarcodeCount > 0
        ? $"{Barcode} (+{SecondaryBarcodeCount})"
        : Barcode ?? "—";

    /// <summary>
    /// A whitespace-only path counts as no image.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);
    public bool NoImage => !HasImage;
    
    // POS için hesaplanmış özellikler
    public bool CanAddToCart => IsService || Quantity > 0;
    /// <summary>
    /// Services never count as out of stock, whatever their Quantity.
    /// </summary>
    public bool IsOutOfStock => !CanAddToCart;
    /// <summary>
    /// Quantity 3 with MinStock 5 gives "Az", as does Quantity equal to MinStock; zero or negative
    /// quantities give "Tükendi".
    /// </summary>
    public string StockStatus => IsService ? "Hizmet" : Quantity > 0 ? (Quantity > MinStock ? "Var" : "Az") : "Tükendi";
}

/// <summary>
/// Ürün detay bilgileri (düzenleme için).
/// </summary>
public record ProductDetail(
    int Id,
    string Name,
    string? Barcode,
    string? Category,
    string Unit,
    int Quantity,
    int MinStock,
    string? ShelfLocation,
    decimal Price,
    decimal PurchasePrice,
    decimal VatRate,
    bool IsService,
    int? QuickKey,
    bool PosVisible = true,
    string? ImagePath = null,
    int? CompanyId = null,
    int? OriginalQuantity = null);
