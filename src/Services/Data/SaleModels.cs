/*
 * Immutable records carrying a sale's lines and payment in, and its invoice, totals and change
 * out.
 */
using System.Collections.Generic;

namespace CybeZa.WPF.Services.Data;

public record SaleLine(
    int? ProductId,
    string ProductName,
    string Barcode,
    int Quantity,
    decimal UnitPrice,
    decimal VatRate,
    bool IsService,
    decimal Discount = 0m);

/// <summary>
/// A second payment is optional: its type defaults to null and its amount to zero.
/// </summary>
public record SaleRequest(
    IReadOnlyList<SaleLine> Lines,
    decimal Paid,
    string PaymentType,
    int? CustomerId,
    string CustomerName,
    decimal Discount = 0m,
    string? Payment2Type = null,
    decimal Payment2Amount = 0m);

public record SaleResult(
    int InvoiceId,
    string InvoiceNumber,
    decimal Total,
    decimal VatTotal,
    decimal Change);
