/*
 * Records a completed sale from a cart request in one database transaction. CompleteSale first
 * checks the request and computes totals with SalesTotals, before it opens any context. It then
 * writes the invoice and its items, records stock movements and lowers product quantities for
 * non-service lines, and posts any on-credit amount to the customer's balance and ledger.
 * Everything is saved and committed together at the end.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CybeZa.WPF.Services.Data;

public class SalesService
{
    /// <summary>
    /// Called once per sale; each context it returns is disposed when CompleteSale returns.
    /// </summary>
    private readonly Func<EczaDbContext> dbFactory;

    public SalesService(Func<EczaDbContext> factory) => dbFactory = factory;

    /// <summary>
    /// Satışı tamamlar: fatura ve kalemleri yazılır, hizmet dışı ürünlerin stoku düşülür,
    /// veresiyeye yazılan tutar cari bakiyeye ve cari ekstresine işlenir.
    /// Ödeme ikiye bölünebilir (tip1 + tip2).
    /// </summary>
    public SaleResult CompleteSale(SaleRequest req)
    {
        if (req.Lines.Count == 0) throw new InvalidOperationException("Sepet boş!");

        // A sale counts as on credit if either payment slot is Vadeli, so a customer is needed in
        // both cases.
        bool vadeli = req.PaymentType == InvoicePayment.Vadeli || req.Payment2Type == InvoicePayment.Vadeli;
        if (vadeli && req.CustomerId is null)
            throw new InvalidOperationException("Cari seçilmeden veresiye satış yapılamaz!");

        // Lines are projected in request order, so t.LineNet[i] matches req.Lines[i]; the loop
        // below relies on this through li.
        var t = SalesTotals.Compute(
            req.Lines.Select(b => new CartLineModel
            {
                Id = b.ProductId?.ToString() ?? "0", Name = b.ProductName,
                UnitPrice = b.UnitPrice, Qty = b.Quantity, VatRate = b.VatRate,
                DiscountAmount = b.Discount
            }).ToList(),
            req.Discount);
        // Index into t.LineNet, advanced once per line in the item loop.
        var li = 0;

        // 2. ödeme: iki basamağa yuvarlanır; 0'dan büyük, toplamdan küçük ve farklı tipte olmalı.
        decimal payment2Amount = 0;
        if (req.Payment2Type is not null)
        {
            // Rounded before validation, so 10.005 becomes 10.01 and is then compared with the
            // total.
            payment2Amount = Math.Round(req.Payment2Amount, 2, MidpointRounding.AwayFromZero);
            if (payment2Amount <= 0 || payment2Amount >= t.Total)
                throw new InvalidOperationException("2. ödeme 0'dan büyük ve toplamdan küçük olmalı!");
            if (req.Payment2Type == req.PaymentType)
                throw new InvalidOperationException("Aynı ödeme tipi için 2. ödeme açılamaz!");
        }
        // Cariye borç yazılacak tutar
        decimal debtAmount = !vadeli ? 0
            : req.PaymentType == InvoicePayment.Vadeli ? t.Total - payment2Amount : payment2Amount;

        // Tek ödeme Nakit iken alınan tutar toplamdan az olamaz.
        if (req.Payment2Type is null && req.PaymentType == InvoicePayment.Nakit
            && req.Paid > 0 && req.Paid < t.Total)
            throw new InvalidOperationException("Nakit ile kısmi tahsilat için 'Kısmi' ödeme tipini kullanın!");

        // Para üstü yalnız gerçekten nakit alındığında (tek ödeme + Nakit).
        decimal change = (req.PaymentType == InvoicePayment.Nakit && req.Payment2Type is null)
            ? Math.Max(0m, req.Paid - t.Total) : 0;

        // Every check above throws before this point, so a rejected request writes nothing.
        using var db = dbFactory();
        using var tx = db.Database.BeginTransaction();

        // MovementType "Satış" yoksa oluştur.
        var type = db.MovementTypes.FirstOrDefault(m => m.Code == "SALE");
        // The new movement type is saved inside the transaction, so it is rolled back too if the
        // sale fails.
        if (type is null)
        {
            type = new MovementType { Code = "SALE", Name = "Satış", Direction = -1 };
            db.MovementTypes.Add(type);
            db.SaveChanges();
        }

        // Invoice numbering below runs after this call, inside the transaction.
        db.TakePaymentTablockLock();
        var created = DateTime.Now;
        // Fatura no: günlük önek + bu önekle başlayan fatura sayısı + 1
        var prefix = "SF-" + created.ToString("yyyyMMdd") + "-";
        // Counts today's invoices with this prefix; with three already present, the new number
        // ends in "-0004". D4 only pads, so a count past 9999 yields a longer number.
        var count = db.Invoices.Count(x => x.InvoiceNumber != null && x.InvoiceNumber.StartsWith(prefix));
        var invoiceNo = prefix + (count + 1).ToString("D4");

        // Paid for a split payment is the total minus the debt, so when neither slot is Vadeli the
        // whole total counts as paid. Example: a total of 100 with Vadeli plus 30 cash records
        // Paid 30 and a debt of 70.
        var invoice = new Invoice
        {
            InvoiceNumber = invoiceNo,
            InvoiceType = InvoiceClassification.SalesReceipt,
            InvoiceDate = created.ToString("yyyy-MM-dd HH:mm:ss"),
            Subtotal = (double)(t.Total - t.VatTotal),
            TaxAmount = (double)t.VatTotal, Discount = (double)t.Discount,
            Total = (double)t.Total,
            Paid = req.Payment2Type is not null ? (double)(t.Total - debtAmount)
                 : req.PaymentType == InvoicePayment.Vadeli ? 0 : (double)req.Paid,
            ChangeAmount = (double)change, PaymentType = req.PaymentType,
            Payment2Type = req.Payment2Type,
            Payment2Amount = req.Payment2Type is not null ? (double)payment2Amount : null,
            Status = 1,
            CustomerId = req.CustomerId, Customer = req.CustomerName,
            CreatedBy = Session.StampName
        };
        // invoice.Id is read by every item, movement and ledger row below, so this save must come
        // first.
        db.Invoices.Add(invoice); db.SaveChanges(); // Id almak için

        foreach (var line in req.Lines)
        {
            var lineGross = decimal.Round(line.UnitPrice * line.Quantity, 2, MidpointRounding.AwayFromZero);
            // Satır indirimi brütü geçemez; satır KDV'si indirim sonrası matrahtan,
            // Total ise brütten (bkz. DiscountAllocation).
            var disc = Math.Clamp(decimal.Round(line.Discount, 2, MidpointRounding.AwayFromZero), 0, lineGross);
            // Satır KDV'si, fatura KDV'si gibi genel indirimin payı düşülmüş tutardan.
            var lineTax = DiscountAllocation.VatOf(t.LineNet[li++], line.VatRate);
            var item = new InvoiceItem
            {
                InvoiceId = invoice.Id,
                ProductId = line.ProductId, Barcode = line.Barcode,
                ProductName = line.ProductName, Quantity = line.Quantity,
                UnitPrice = (double)line.UnitPrice, Total = (double)lineGross,
                Discount = (double)disc,
                TaxRate = (double)line.VatRate, TaxAmount = (double)lineTax
            };
            // Saved per item so that item.Id is available to the stock movement.
            db.InvoiceItems.Add(item); db.SaveChanges();

            if (!line.IsService && line.ProductId is int pid)
            {
                // If the product is not found, the item stays on the invoice but no movement is
                // written and no stock changes.
                var p = db.Products.FirstOrDefault(k => k.Id == pid);
                if (p is not null)
                {
                    var prev = p.Quantity;
                    var newStock = prev - line.Quantity; // satışta negatif stoka izin verilir
                    var movementTime = created.ToString("yyyy-MM-dd HH:mm:ss");
                    db.StockMovements.Add(new StockMovement
                    {
                        ProductId = p.Id, MovementTypeId = type.Id, InvoiceId = invoice.Id,
                        InvoiceItemId = item.Id, Quantity = line.Quantity,
                        PreviousStock = prev, NewStock = newStock,
                        UnitPrice = (double)line.UnitPrice,
                        CreatedAt = movementTime,
                        CreatedBy = Session.StampName
                    });
                    // Stock changes on the tracked product are persisted by the final SaveChanges.
                    p.Quantity = newStock;
                }
            }
        }

        // Vadeli: veresiyeye yazılan tutar cari bakiyeye ve ekstreye işlenir
        if (vadeli)
        {
            // First throws if the customer is missing; the transaction is then disposed without
            // Commit and nothing is kept.
            var c = db.Customers.First(x => x.Id == req.CustomerId);
            // For a balance of 50.00 and a debt of 70.00, the new balance is 120.00, and the same
            // value goes to BalanceAfter.
            var newBalance = Math.Round((decimal)c.CurrentBalance + debtAmount, 2, MidpointRounding.AwayFromZero);
            db.CustomerLedger.Add(new CustomerLedgerEntry
            {
                CustomerId = c.Id, InvoiceId = invoice.Id, EntryType = LedgerEntryType.Debit,
                Amount = (double)debtAmount, BalanceAfter = (double)newBalance,
                Description = req.Payment2Type is not null
                    ? $"Veresiye Satış {invoiceNo} (kalan)" : $"Veresiye Satış {invoiceNo}",
                CreatedAt = created.ToString("yyyy-MM-dd HH:mm:ss"),
                CreatedBy = Session.StampName
            });
            c.CurrentBalance = (double)newBalance;
        }
        // Persists stock movements, product quantities, the ledger entry and the customer balance
        // together before the commit.
        db.SaveChanges();
        tx.Commit();

        return new SaleResult(invoice.Id, invoiceNo, t.Total, t.VatTotal, change);
    }
}

/// <summary>
/// Positional record; equality compares all five values.
/// </summary>
public record SchoolListSummary(int Id, string Name, string School, string ClassName, int ItemCount);

/// <summary>
/// Positional record; IsAvailable is stored as given, not derived here from Stock or Quantity.
/// </summary>
public record SchoolListItemRow(int ProductId, string ProductName, int Quantity, int Stock,
    decimal Price, decimal VatRate, bool IsService, string Barcode, bool IsAvailable);
