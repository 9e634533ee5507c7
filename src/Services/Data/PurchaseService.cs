/*
 * Records purchase and purchase-return documents and applies their effects on stock and prices
 * inside a database transaction. A request is validated, and its invoice header is saved first to
 * get an Id. Each line then adds an item row and, for non-service products, a stock movement
 * holding the before and after quantities, while the tracked product quantity is updated.
 * Purchases also set the current purchase price and fill in a missing product supplier; returns
 * refuse to take stock below zero. Amounts are rounded to two decimals before being stored as
 * doubles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace CybeZa.WPF.Services.Data
{
    public partial class PurchaseService
    {
        /// <summary>
        /// Each public method creates and disposes its own context from this factory;
        /// RegisterPurchaseInCtx uses the context its caller passes instead.
        /// </summary>
        private readonly Func<EczaDbContext> _factory;
        public PurchaseService(Func<EczaDbContext> factory) => _factory = factory;

        /// <summary>
        /// Rounds half away from zero to two places, e.g. 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35.
        /// </summary>
        private static decimal R(decimal d) => decimal.Round(d, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Rejects a null or empty list and any line with a quantity of 0 or less or a negative
        /// unit cost; a zero cost is accepted.
        /// </summary>
        private static void Validate(List<PurchaseLine> lines)
        {
            if (lines is null || lines.Count == 0)
                throw new InvalidOperationException("En az bir satır gereklidir.");
            foreach (var l in lines)
            {
                if (l.Quantity <= 0)
                    throw new InvalidOperationException("Miktar 0'dan büyük olmalı.");
                if (l.UnitCost < 0)
                    throw new InvalidOperationException("Birim maliyet negatif olamaz.");
            }
        }

        /// <summary>
        /// A new type is saved at once so its Id is set for the stock movements that reference it;
        /// inside the callers' transaction, that insert is undone if they do not commit.
        /// </summary>
        private static MovementType GetOrCreateMovementType(EczaDbContext ctx, string code, string name, int direction)
        {
            var mt = ctx.MovementTypes.FirstOrDefault(m => m.Code == code);
            if (mt == null)
            {
                mt = new MovementType { Code = code, Name = name, Direction = direction };
                ctx.MovementTypes.Add(mt);
                ctx.SaveChanges();
            }
            return mt;
        }

        public int RegisterPurchase(PurchaseRequest req)
        {
            using var ctx = _factory();
            // If RegisterPurchaseInCtx throws, the transaction is disposed without Commit and
            // every write made through ctx is rolled back.
            using var tx = ctx.Database.BeginTransaction();
            global::CybeZa.WPF.Models.EventBroadcaster.SuppressAll(ctx);
            var id = RegisterPurchaseInCtx(ctx, req);
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Does no transaction handling of its own, so the caller owns the commit or rollback of
        /// the header, items, movements and price changes written here.
        /// </summary>
        internal int RegisterPurchaseInCtx(EczaDbContext ctx, PurchaseRequest req)
        {
            Validate(req.Lines);
            var mType = GetOrCreateMovementType(ctx, MovementTypeCodes.Purchase, MovementGroups.Purchase, 1);
            var now = DateTime.Now.ToString(DateFormats.DateTimeErp);
            decimal Line(PurchaseLine l) => R(l.UnitCost * l.Quantity);

            // The total is the rounded sum of already rounded line totals, e.g. 3 × 1.235 gives
            // 3.71 per line, and two such lines give 7.42.
            var total = R(req.Lines.Sum(Line));

            var purchase = new PurchaseInvoice
            {
                DocType     = "purchase",
                SupplierId  = req.SupplierId,
                InvoiceNo   = req.InvoiceNo,
                InvoiceDate = req.InvoiceDate,
                Total       = (double)total,
                Notes       = req.Notes,
                CreatedAt   = now,
                CreatedBy   = Session.StampName
            };
            ctx.PurchaseInvoices.Add(purchase);
            // Saving the header here assigns purchase.Id for the item rows; a PostgreSQL unique
            // violation becomes a readable error naming the invoice number, while any other
            // failure propagates unchanged.
            try { ctx.SaveChanges(); }
            catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: Npgsql.PostgresErrorCodes.UniqueViolation })
            {
                // tedarikçi + fatura no tekil dizini: aynı fatura ikinci kez alınmaz
                throw new InvalidOperationException("Bu fatura bu tedarikçiden daha önce alınmış. Fatura no: " + req.InvoiceNo);
            }

            var productIds = req.Lines.Select(l => l.ProductId).Distinct().ToList();
            // Products are loaded with their price rows in one query and stay tracked, so the
            // quantity, supplier and price edits below are written by the final SaveChanges.
            var products = ctx.Products
                .Include(p => p.Prices)
                .Where(p => productIds.Contains(p.Id))
                .ToDictionary(p => p.Id);

            foreach (var line in req.Lines)
            {
                var lineTotal = R(line.UnitCost * line.Quantity);
                ctx.PurchaseItems.Add(new PurchaseItem
                {
                    PurchaseId = purchase.Id,
                    ProductId  = line.ProductId,
                    Quantity   = line.Quantity,
                    UnitCost   = (double)line.UnitCost,
                    Total      = (double)lineTotal
                });

                // A product that is not found throws after its item was added but before the final
                // save, leaving the header written only inside the open transaction.
                if (!products.TryGetValue(line.ProductId, out var product))
                    throw new InvalidOperationException($"Ürün bulunamadı: ProductId={line.ProductId}");

                if (!product.CompanyId.HasValue)
                    product.CompanyId = req.SupplierId;

                // Hizmet kayıtlarında stok artırma linii atlanır —
                // ama satır fatura kaydına yazıldı, raporlama saygın.
                if (product.IsService != 1)
                {
                    // The same tracked product is reused across lines, so repeated lines chain: a
                    // stock of 10 with lines of 5 and 3 gives movements from 10 to 15 and from 15
                    // to 18.
                    int prev = product.Quantity;
                    int newStock = prev + line.Quantity;
                    ctx.StockMovements.Add(new StockMovement
                    {
                        ProductId      = product.Id,
                        MovementTypeId = mType.Id,
                        Quantity       = line.Quantity,
                        PreviousStock  = prev,
                        NewStock       = newStock,
                        UnitPrice      = (double)line.UnitCost,
                        Notes          = req.InvoiceNo,
                        CreatedAt      = now,
                        CreatedBy      = Session.StampName
                    });
                    product.Quantity = newStock;
                }

                // Only the current purchase price is touched; with several lines for one product,
                // the last line's unit cost is the one that stays.
                var priceRow = product.Prices.FirstOrDefault(p => p.IsCurrent == 1 && p.PriceType == PriceTypes.Purchase);
                if (priceRow == null)
                    product.Prices.Add(new ProductPrice { PriceType = PriceTypes.Purchase, Price = (double)line.UnitCost, IsCurrent = 1 });
                else
                    priceRow.Price = (double)line.UnitCost;
            }

            ctx.SaveChanges();
            return purchase.Id;
        }

        public int RegisterReturn(PurchaseRequest req)
        {
            // Validation runs before any context is opened, so bad input never starts a
            // transaction.
            Validate(req.Lines);

            using var ctx = _factory();
            using var tx = ctx.Database.BeginTransaction();

            global::CybeZa.WPF.Models.EventBroadcaster.SuppressAll(ctx);
            // Unlike for purchases, this type is created with direction -1; each movement's
            // Quantity stays positive, and NewStock carries the decrease.
            var mType = GetOrCreateMovementType(ctx, "PURCHASE_RET", "Alış İadesi", -1);
            var now = DateTime.Now.ToString(DateFormats.DateTimeErp);
            decimal Line(PurchaseLine l) => R(l.UnitCost * l.Quantity);

            var total = R(req.Lines.Sum(Line));

            var ret = new PurchaseInvoice
            {
                DocType     = "return",
                SupplierId  = req.SupplierId,
                InvoiceNo   = req.InvoiceNo,
                InvoiceDate = req.InvoiceDate,
                Total       = (double)total,
                Notes       = req.Notes,
                CreatedAt   = now,
                CreatedBy   = Session.StampName
            };
            ctx.PurchaseInvoices.Add(ret);
            ctx.SaveChanges();

            foreach (var line in req.Lines)
            {
                var lineTotal = R(line.UnitCost * line.Quantity);
                ctx.PurchaseItems.Add(new PurchaseItem
                {
                    PurchaseId = ret.Id,
                    ProductId  = line.ProductId,
                    Quantity   = line.Quantity,
                    UnitCost   = (double)line.UnitCost,
                    Total      = (double)lineTotal
                });

                // First throws when the product does not exist; a product loaded by an earlier
                // line comes back as the same tracked instance, so its reduced quantity carries
                // over.
                var product = ctx.Products.First(p => p.Id == line.ProductId);

                if (product.IsService != 1)
                {
                    // The check uses the running stock: with 5 in stock, return lines of 3 and 3
                    // pass the first line and throw on the second, and everything is rolled back
                    // because Commit is never reached.
                    if (product.Quantity < line.Quantity)
                        throw new InvalidOperationException(
                            $"Stok yetersiz: {product.Name} (iade miktarı mevcut stoktan fazla)");

                    int prev = product.Quantity;
                    int newStock = prev - line.Quantity;
                    ctx.StockMovements.Add(new StockMovement
                    {
                        ProductId      = product.Id,
                        MovementTypeId = mType.Id,
                        Quantity       = line.Quantity,
                        PreviousStock  = prev,
                        NewStock       = newStock,
                        UnitPrice      = (double)line.UnitCost,
                        Notes          = req.InvoiceNo,
                        CreatedAt      = now,
                        CreatedBy      = Session.StampName
                    });
                    product.Quantity = newStock;
                }
            }

            // Commit happens only after every line has succeeded; returns leave prices and product
            // suppliers unchanged.
            ctx.SaveChanges();
            tx.Commit();
            return ret.Id;
        }

    }
}
