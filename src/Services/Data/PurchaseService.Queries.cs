/*
 * Read-side queries that turn stored purchase documents and their items into display rows. Each
 * method opens its own context and loads the invoices or items first. It then fetches the related
 * names and line counts with one extra query per kind and joins them in memory through
 * dictionaries. Missing suppliers, invoice numbers and products get fixed placeholders instead of
 * causing a failure.
 */
using System.Collections.Generic;
using System.Linq;
using CybeZa.WPF.Data;

namespace CybeZa.WPF.Services.Data
{
    public partial class PurchaseService
    {
        public List<PurchaseRow> GetForPeriod(string from, string to)
        {
            using var ctx = _factory();

            // Every company is loaded so supplier names can be resolved in memory; an invoice with
            // no supplier, or one whose supplier is not found, gets the placeholder name.
            var companies = ctx.Companies.ToDictionary(c => c.Id, c => c.Name);

            // Both bounds are inclusive and compared as strings, so results follow date order only
            // when InvoiceDate is stored in a format that sorts like a date; rows on the same date
            // put the higher Id first.
            var invoices = ctx.PurchaseInvoices
                .Where(p => string.Compare(p.InvoiceDate, from) >= 0 &&
                            string.Compare(p.InvoiceDate, to)   <= 0)
                .OrderByDescending(p => p.InvoiceDate)
                .ThenByDescending(p => p.Id)
                .ToList();

            // One grouped query counts the items of all listed invoices, so there is no query per
            // invoice; an invoice with no items is absent from the dictionary and shows 0 lines.
            var ids = invoices.Select(p => p.Id).ToList();
            var lineCounts = ctx.PurchaseItems
                .Where(i => ids.Contains(i.PurchaseId))
                .GroupBy(i => i.PurchaseId)
                .Select(g => new { PurchaseId = g.Key, Count = g.Count() })
                .ToDictionary(x => x.PurchaseId, x => x.Count);

            return invoices
                .Select(p => new PurchaseRow(
                    p.Id,
                    p.DocType,
                    p.InvoiceDate,
                    p.SupplierId.HasValue && companies.TryGetValue(p.SupplierId.Value, out var n) ? n : "(silinmiş)",
                    p.InvoiceNo ?? "-",
                    (decimal)p.Total,
                    lineCounts.TryGetValue(p.Id, out var c) ? c : 0
                ))
                .ToList();
        }

        public List<PurchaseRow> GetForSupplier(int supplierId, int take = 20)
        {
            using var ctx = _factory();

            var companies = ctx.Companies.ToDictionary(c => c.Id, c => c.Name);

            // Returns this supplier's newest invoices first, capped at take rows (20 by default);
            // the rows are built the same way as in GetForPeriod.
            var invoices = ctx.PurchaseInvoices
                .Where(p => p.SupplierId == supplierId)
                .OrderByDescending(p => p.InvoiceDate)
                .ThenByDescending(p => p.Id)
                .Take(take)
                .ToList();

            var ids = invoices.Select(p => p.Id).ToList();
            var lineCounts = ctx.PurchaseItems
                .Where(i => ids.Contains(i.PurchaseId))
                .GroupBy(i => i.PurchaseId)
                .Select(g => new { PurchaseId = g.Key, Count = g.Count() })
                .ToDictionary(x => x.PurchaseId, x => x.Count);

            return invoices
                .Select(p => new PurchaseRow(
                    p.Id,
                    p.DocType,
                    p.InvoiceDate,
                    p.SupplierId.HasValue && companies.TryGetValue(p.SupplierId.Value, out var n) ? n : "(silinmiş)",
                    p.InvoiceNo ?? "-",
                    (decimal)p.Total,
                    lineCounts.TryGetValue(p.Id, out var c) ? c : 0
                ))
                .ToList();
        }

        public List<PurchaseItemRow> GetItems(int purchaseId)
        {
            using var ctx = _factory();
            var items = ctx.PurchaseItems
                .Where(i => i.PurchaseId == purchaseId)
                .OrderBy(i => i.Id)
                .ToList();

            // Product names come from one batched lookup, and an item whose product is not found
            // shows "-"; items keep their Id order.
            var productIds = items.Select(i => i.ProductId).Distinct().ToList();
            var products = ctx.Products
                .Where(p => productIds.Contains(p.Id))
                .Select(p => new { p.Id, p.Name })
                .ToDictionary(p => p.Id, p => p.Name);

            return items
                .Select(i => new PurchaseItemRow(
                    products.TryGetValue(i.ProductId, out var n) ? n : "-",
                    i.Quantity,
                    (decimal)i.UnitCost,
                    (decimal)i.Total
                ))
                .ToList();
        }
    }
}
