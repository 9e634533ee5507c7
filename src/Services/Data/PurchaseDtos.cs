/*
 * Records carrying purchase data: a request made of product lines with quantity and unit cost, and
 * rows for listing purchases and their items.
 */
using System.Collections.Generic;

namespace CybeZa.WPF.Services.Data;

public record PurchaseLine(int ProductId, int Quantity, decimal UnitCost);

/// <summary>
/// Supplier, invoice fields and notes may be null; the invoice date stays as text.
/// </summary>
public record PurchaseRequest(int? SupplierId, string? InvoiceNo, string? InvoiceDate, List<PurchaseLine> Lines, string? Notes);

public record PurchaseRow(int Id, string DocType, string Date, string? SupplierName, string? InvoiceNo, decimal Total, int LineCount);

public record PurchaseItemRow(string ProductName, int Quantity, decimal UnitCost, decimal Total);
