/*
 * Declares two positional records holding a sale header and a sale line item as plain values.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CybeZa.WPF.Services.Data
{
    /// <summary>
    /// Cost and Profit are nullable; the trailing parameters have defaults, so callers may pass
    /// just the first twelve values.
    /// </summary>
    public record SaleRow(int Id, string SaleNo, string Date, string Type, string Payment,
        string Customer, string User, decimal Total, decimal Tax, decimal Discount,
        decimal? Cost, decimal? Profit, string CreatedBy = "", string? Payment2Type = null,
        decimal Payment2Amount = 0, bool IsCancelled = false, string InvoiceType = "sale",
        decimal Paid = 0, decimal Change = 0);

    /// <summary>
    /// All ten parameters are required, though Cost, Profit and ProductId may be null.
    /// </summary>
    public record SaleItemRow(string Barcode, string Product, int Qty, decimal UnitPrice,
        decimal LineTotal, decimal? Cost, decimal? Profit, decimal TaxRate, decimal TaxAmount,
        int? ProductId);
}
