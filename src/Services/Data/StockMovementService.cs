/*
 * Lists one product's stock movements in a date range, newest first, as display rows. The query
 * joins each movement to its type and optionally to an invoice, limits the count in the database,
 * and only then builds the rows in memory. Dates are compared as text, so stored timestamps must
 * sort the same way as the dates they stand for.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public record MovementRow(
    string Date,
    string Type,
    int Direction,
    int Quantity,
    int? PrevStock,
    int? NewStock,
    decimal? UnitPrice,
    string InvoiceNo,
    string? CreatedBy = null);

public class StockMovementService
{
    private readonly Func<EczaDbContext> _factory;

    public StockMovementService(Func<EczaDbContext> factory) => _factory = factory;

    /// <summary>Bir ürünün [from, to] günleri arasındaki stok hareketleri, en yeni üstte.
    /// Fatura no satış faturasından, alımlarda hareketin notundan gelir.</summary>
    public List<MovementRow> GetForProduct(int productId, string fromYmd, string toYmd, int take)
    {
        using var db = _factory();
        // A bare "yyyy-MM-dd" sorts before any timestamp on that day, so the suffix is appended to
        // keep the last day's movements inside the range.
        var to = toYmd + DateFormats.EndOfDaySuffix;
        // The invoice join is a left join, so movements without an invoice still appear with a
        // null number.
        return (from m in db.StockMovements
                join t in db.MovementTypes on m.MovementTypeId equals t.Id
                join i in db.Invoices on m.InvoiceId equals i.Id into inv
                from i in inv.DefaultIfEmpty()
                where m.ProductId == productId
                      && string.Compare(m.CreatedAt, fromYmd) >= 0 && string.Compare(m.CreatedAt, to) <= 0
                orderby m.CreatedAt descending, m.Id descending
                select new { m, t.Name, t.Code, t.Direction, No = i != null ? i.InvoiceNumber : null })
               .Take(take).AsEnumerable()
               .Select(x => new MovementRow(x.m.CreatedAt ?? "", x.Name, x.Direction, x.m.Quantity,
                   x.m.PreviousStock, x.m.NewStock, (decimal?)x.m.UnitPrice,
                   x.No ?? (x.Code == MovementTypeCodes.Purchase ? x.m.Notes ?? "" : ""), x.m.CreatedBy))
               .ToList();
    }
}
