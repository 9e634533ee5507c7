/*
 * Plain data records for product lines and for orders with their items, shaped for
 * System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace CybeZa.WPF.Services.Market;

public record MarketPushLine(
    string Sku,
    string Barcode,
    string Name,
    string Category,
    decimal Price,
    int Stock,
    bool Active);

/// <summary>
/// Only CustomerName and CreatedAt carry explicit snake_case JSON names; CreatedAt stays an
/// unparsed string.
/// </summary>
public record MarketOrder(
    int Id,
    [property: JsonPropertyName("customer_name")] string CustomerName,
    string Phone,
    string Note,
    string Status,
    decimal Total,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    List<MarketOrderItem> Items);

public record MarketOrderItem(
    string Name,
    decimal Price,
    int Quantity);
