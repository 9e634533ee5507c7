namespace CybeZa.WPF.Services.Inventory;

/// <summary>Stoğu azalan ürün satırı.</summary>
public record LowStockItem(
    int ProductId,
    string Name,
    int Quantity,
    int MinStock,
    int SuggestedOrderQty);

/// <summary>Az stok satırlarını tedarikçi firmaya göre gruplar.</summary>
public record SupplierLowStockGroup(
    int? CompanyId,
    string SupplierName,
    string? Phone,
    string? Email,
    List<LowStockItem> Items);
