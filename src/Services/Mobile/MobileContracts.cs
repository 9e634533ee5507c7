/*
 * Immutable record types shape data for a mobile client: registered devices, sales receipts with
 * line items, customer credit balances and low-stock entries.
 */
using System.Collections.Generic;

namespace CybeZa.WPF.Services.Mobile
{
    public record MobileDeviceDto(System.Guid Id, string Name, string CreatedAt, string LastSeenAt);
    
    public record MobileReceiptItemDto(string Name, decimal Qty, decimal UnitTotal);
    
    /// <summary>
    /// Equality on this record compares the Items list by reference, not by its contents.
    /// </summary>
    public record MobileReceiptDto(
        string ReceiptNo,
        System.DateTimeOffset SoldAt,
        decimal Gross,
        string PaymentType,
        bool IsReturn,
        string? CustomerLabel,
        string? CreatedBy,
        List<MobileReceiptItemDto> Items
    );
    
    public record MobileCreditAccountDto(string CustomerName, decimal Balance);
    
    public record MobileLowStockDto(string Name, decimal Qty, decimal MinQty);
}
