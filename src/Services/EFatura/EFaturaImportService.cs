/*
 * Turns a parsed invoice into a purchase record against the local product catalog. BuildPreview
 * matches each line by barcode and suggests a sale price, and FindSupplier resolves the supplier
 * company. Execute then creates any missing products and registers the purchase inside one
 * database transaction. It uses per-line user decisions keyed by line index, and the preview is
 * only advisory because Execute redoes every barcode match itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.EFatura;

    public class EFaturaImportService
    {
        private readonly Func<EczaDbContext> _factory;
        private readonly ProductService _productService;
        private readonly PurchaseService _purchaseService;

        /// <summary>
        /// Both helper services share this factory, while Execute passes its own context to their
        /// in-context methods so all writes join one transaction.
        /// </summary>
        public EFaturaImportService(Func<EczaDbContext> factory)
        {
            _factory = factory;
            _productService = new ProductService(factory);
            _purchaseService = new PurchaseService(factory);
        }

        /// Half-up rounding to one decimal.
        private static decimal RoundPrice(decimal value)
            => decimal.Round(value, 1, MidpointRounding.AwayFromZero);

        /// Match each invoice line against the local catalog.
        public List<ImportPreviewLine> BuildPreview(UblInvoice inv)
        {
            var list = new List<ImportPreviewLine>();
            foreach (var line in inv.Lines)
            {
                // The gross unit price is scaled by 1.4 and rounded to one decimal with midpoints
                // away from zero, e.g. 10.25 × 1.4 = 14.35, which becomes 14.4.
                var suggested = RoundPrice(line.UnitGross * 1.4m);
                // A blank barcode skips the lookup, so that line is always offered as a new
                // product.
                var existing = string.IsNullOrWhiteSpace(line.Barcode)
                    ? null
                    : _productService.FindByBarcode(line.Barcode);

                if (existing is not null)
                {
                    // When no detail comes back, the shown purchase price falls back to 0.
                    var detail = _productService.GetDetail(existing.Id);
                    list.Add(new ImportPreviewLine(line, LineMatch.Existing, existing.Id,
                        existing.Name, detail?.PurchasePrice ?? 0m, suggested));
                }
                else
                {
                    list.Add(new ImportPreviewLine(line, LineMatch.New, null, null, null, suggested));
                }
            }
            return list;
        }

        /// Find the supplier company: VKN first, then exact name.
        public int? FindSupplier(UblInvoice inv)
        {
            // Only active companies count, and a tax-number match wins over a name match; null
            // comes back when both fields are blank or nothing matches.
            using var c = _factory();
            if (!string.IsNullOrWhiteSpace(inv.SupplierVkn))
            {
                var byVkn = c.Companies.FirstOrDefault(x => x.IsActive == 1 && x.TaxNumber == inv.SupplierVkn);
                if (byVkn is not null) return byVkn.Id;
            }
            if (!string.IsNullOrWhiteSpace(inv.SupplierName))
            {
                var byName = c.Companies.FirstOrDefault(x => x.IsActive == 1 && x.Name == inv.SupplierName);
                if (byName is not null) return byName.Id;
            }
            return null;
        }

        private static bool IsDuplicate(EczaDbContext c, string invoiceNo, int? supplierId)
        {
            // An unknown supplier or a blank invoice number can't be checked, so such imports are
            // never blocked as duplicates.
            if (!supplierId.HasValue || string.IsNullOrWhiteSpace(invoiceNo)) return false;
            return c.PurchaseInvoices.Any(x => x.DocType == "purchase"
                                            && x.SupplierId == supplierId
                                            && x.InvoiceNo == invoiceNo);
        }

        /// Create new products per the user's decisions, then commit the purchase.
        public ImportResult Execute(ImportRequest req)
        {
            using var c = _factory();
            // Any exception below leaves the transaction uncommitted, and disposing it rolls back
            // products already created earlier in the loop.
            using var tx = c.Database.BeginTransaction();

            DbSchema.EnsureUpToDate(c);

            // 1) Safety-net: never double-post the same invoice no.
            if (IsDuplicate(c, req.Invoice.InvoiceNo, req.SupplierId))
                throw new InvalidOperationException(
                    "Bu fatura bu tedarikçiden daha önce alınmış (otomatik kontrol). Fatura no: "
                    + req.Invoice.InvoiceNo);

            // 2) Resolve each non-skipped line to a product id.
            var decisions = req.Decisions.ToDictionary(d => d.LineIndex);
            var purchaseLines = new List<PurchaseLine>();
            int created = 0, linked = 0, skipped = 0;

            // Lines with no decision entry count as skipped, the same as explicit skips, and
            // decisions pair with lines by their position in Lines.
            for (int i = 0; i < req.Invoice.Lines.Count; i++)
            {
                if (!decisions.TryGetValue(i, out var d) || d.Skip)
                {
                    skipped++;
                    continue;
                }
                var line = req.Invoice.Lines[i];
                int productId;

                // The match is redone on the transaction's context instead of reusing the preview
                // result.
                var existingId = ProductService.FindIdByBarcode(c, line.Barcode);
                if (existingId.HasValue)
                {
                    productId = existingId.Value;
                    linked++;
                }
                else
                {
                    // New product from the invoice line and the user's decision.
                    var p = ProductService.CreateFull(
                        c,
                        name: line.Name,
                        barcode: line.Barcode,
                        category: d.Category,
                        costPrice: 0m,
                        salePrice: d.SalePrice,
                        vat: d.VatRate,
                        hasExpiry: false,
                        supplierId: null);
                    c.SaveChanges();   // need p.Id for the purchase line
                    productId = p.Id;
                    created++;
                }

                // Quantity comes from the decision and unit cost from the invoice's gross price,
                // while new products themselves start with a zero cost price.
                purchaseLines.Add(new PurchaseLine(productId, d.QuantityOverride, line.UnitGross));
            }

            // If every line was skipped the import fails, and nothing is committed.
            if (purchaseLines.Count == 0)
                throw new InvalidOperationException("Aktarılacak satır yok (hepsi atlandı).");

            // 3) Persist the purchase within the same transaction.
            var purReq = new PurchaseRequest(
                req.SupplierId,
                req.Invoice.InvoiceNo,
                req.Invoice.IssueDate,
                purchaseLines,
                Notes: "e-Fatura (XML) ile aktarıldı");
            var pid = _purchaseService.RegisterPurchaseInCtx(c, purReq);

            // The total is read back from the stored invoice before commit, so it reflects what
            // RegisterPurchaseInCtx computed rather than a local sum.
            var total = (decimal)c.PurchaseInvoices.First(x => x.Id == pid).Total;
            tx.Commit();
            return new ImportResult(pid, created, linked, skipped, total);
        }
    }

/// <summary>
/// UnitGross drives both the suggested sale price and the purchase cost, while the other price
/// fields aren't read by the import service.
/// </summary>
public record UblLine(string Name, string Barcode, string SupplierCode,
                      decimal Quantity, decimal UnitNet, decimal VatRate, decimal UnitGross);

/// <summary>
/// IssueDate stays a string and passes unchanged into the purchase, while SupplierVkn and
/// SupplierName feed FindSupplier.
/// </summary>
public record UblInvoice(string InvoiceNo, string IssueDate, string SupplierName,
                         string SupplierVkn, List<UblLine> Lines);
