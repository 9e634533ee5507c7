/*
 * Runs the sales flows against a real PostgreSQL database, created empty and seeded by
 * DbInitializer for each test class instance. The flows are cash, account and split-payment sales,
 * returns and their cancellation, the same return or cancel raced from two connections, receipt
 * reprints, sales history, school lists and the home-page day figures. Db gives a new
 * EczaDbContext per call and Sales a new SalesService per access, both over the same connection
 * string, so every check reads committed data through a separate context. TwoGoods resets two
 * seeded stock products to 10, which the stock arithmetic in each test starts from.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;
using Npgsql;

namespace CybeZa.WPF.Tests;

/// <summary>Satış, iade, fiş, satış geçmişi, okul listesi ve ana sayfa rakamları — gerçek PostgreSQL üzerinde.</summary>
public class SalesTests
{
    /// <summary>
    /// Connection string of this instance's own database; xUnit builds a new instance per test, so
    /// tests never share rows.
    /// </summary>
    private readonly string _cs;
    private EczaDbContext Db() => new(_cs);

    public SalesTests()
    {
        _cs = TestDb.CreateEmpty();
        // The schema and seed must exist before TwoGoods runs, and it needs at least two
        // non-service products or goods[1] throws.
        DbInitializer.Initialize(_cs);
    }

    // Seed'in stoklu iki ürünü (hizmet olmayan), stok 10'a ayarlanır.
    private (Product A, Product B) TwoGoods()
    {
        using var db = Db();
        // Ordering by Id keeps the pick the same between runs.
        var goods = db.Products.Where(p => p.IsService == 0).OrderBy(p => p.Id).Take(2).ToList();
        foreach (var p in goods) p.Quantity = 10;
        db.SaveChanges();
        return (goods[0], goods[1]);
    }

    /// <summary>
    /// Returns the new customer id for account sales; the default name is the one the SaleRequests
    /// below pass along.
    /// </summary>
    private int NewCustomer(string name = "Ayşe Yılmaz")
    {
        using var db = Db();
        var c = new Customer { Name = name };
        db.Customers.Add(c);
        db.SaveChanges();
        return c.Id;
    }

    /// <summary>
    /// Each access builds a new service over the Db method group, so no service state carries
    /// between calls.
    /// </summary>
    private SalesService Sales => new(Db);
    /// <summary>
    /// VAT is fixed at 20 unless overridden with a `with` copy; disc defaults to 0.
    /// </summary>
    private static SaleLine Line(Product p, int qty, decimal price, decimal disc = 0) =>
        new(p.Id, p.Name, p.Barcode ?? "", qty, price, 20m, false, disc);

    [Fact]
    public void CashSale_TwoItems_WritesInvoiceLinesMovementsAndLowersStock()
    {
        var (a, b) = TwoGoods();
        // 2×10 + 1×5.5 = 25.5 due; 50 tendered leaves 24.5 change.
        var res = Sales.CompleteSale(new SaleRequest([Line(a, 2, 10m), Line(b, 1, 5.5m)], 50m, "Nakit", null, null!));

        Assert.Equal(25.5m, res.Total);
        Assert.Equal(24.5m, res.Change);
        using var db = Db();
        var inv = db.Invoices.Single(i => i.Id == res.InvoiceId);
        Assert.Equal(InvoiceTypes.Satis, inv.InvoiceType);
        // SF-, eight digits, then a four-digit per-day counter starting at 0001.
        Assert.Matches(@"^SF-\d{8}-0001$", inv.InvoiceNumber);
        // Paid stores the amount tendered (50), not the total.
        Assert.Equal(50d, inv.Paid);
        Assert.Equal(2, db.InvoiceItems.Count(i => i.InvoiceId == inv.Id));
        // Stock drops by the quantity sold, 10−2 = 8 and 10−1 = 9, with one stock movement per
        // line.
        Assert.Equal(8, db.Products.Single(p => p.Id == a.Id).Quantity);
        Assert.Equal(9, db.Products.Single(p => p.Id == b.Id).Quantity);
        Assert.Equal(2, db.StockMovements.Count(m => m.InvoiceId == inv.Id));
        // A cash sale with no customer writes nothing to the customer ledger.
        Assert.Empty(db.CustomerLedger);

        // İkinci satış aynı günün sıradaki numarasını alır.
        var second = Sales.CompleteSale(new SaleRequest([Line(a, 1, 10m)], 10m, "Kredi Karti", null, null!));
        Assert.EndsWith("-0002", second.InvoiceNumber);
    }

    [Fact]
    public void AccountSale_DebtThenReturnCreditsAndCancelReverses()
    {
        var (a, b) = TwoGoods();
        var cid = NewCustomer();
        // 2×10 + 1×20 = 40 on "Veresiye" with a customer id, so the whole 40 becomes debt.
        var sale = Sales.CompleteSale(new SaleRequest([Line(a, 2, 10m), Line(b, 1, 20m)], 40m, "Veresiye", cid, "Ayşe Yılmaz"));

        using (var db = Db())
        {
            var e = db.CustomerLedger.Single();
            Assert.Equal(LedgerEntryType.Debit, e.EntryType);
            Assert.Equal(40d, e.Amount);
            Assert.Equal(40d, db.Customers.Single(c => c.Id == cid).CurrentBalance);
            // Paid is 0 because nothing was collected at the till.
            Assert.Equal(0d, db.Invoices.Single(i => i.Id == sale.InvoiceId).Paid);
        }

        var returns = new ReturnService(Db);
        // The whole 40 can still be credited back through the ledger.
        Assert.Equal(40m, returns.RemainingLedgerCapacity(sale.InvoiceId));
        var item = returns.GetReturnableItems(sale.InvoiceId).Single(i => i.ProductId == a.Id);
        Assert.Equal(2, item.ReturnableQty);
        // Returning 1 of the 2 A units refunds 10.
        var ret = returns.RegisterReturn(new ReturnRequest(sale.InvoiceId, [new ReturnLine(item.InvoiceItemId, 1)], null));
        Assert.Equal(10m, ret.RefundTotal);

        using (var db = Db())
        {
            // The refund is posted as a Payment ledger entry tied to the return invoice. It lowers
            // the balance from 40 to 30, and the unit goes back to stock, 8 → 9.
            var credit = db.CustomerLedger.Single(e => e.InvoiceId == ret.ReturnInvoiceId);
            Assert.Equal(LedgerEntryTypes.Payment, credit.EntryType);
            Assert.Equal(30d, db.Customers.Single(c => c.Id == cid).CurrentBalance);
            Assert.Equal(9, db.Products.Single(p => p.Id == a.Id).Quantity);
            var r = db.Invoices.Single(i => i.Id == ret.ReturnInvoiceId);
            Assert.Equal(InvoiceTypes.Iade, r.InvoiceType);
            Assert.Equal(sale.InvoiceId, r.RefInvoiceId);
        }
        // Returnable quantity is the sold quantity minus what was already returned, 2 − 1 = 1, so
        // asking for 2 is refused with that message.
        Assert.Equal(1, returns.GetReturnableItems(sale.InvoiceId).Single(i => i.ProductId == a.Id).ReturnableQty);
        var over = Assert.Throws<InvalidOperationException>(() =>
            returns.RegisterReturn(new ReturnRequest(sale.InvoiceId, [new ReturnLine(item.InvoiceItemId, 2)], null)));
        Assert.Contains(Translations.ReturnLineQtyOverLimit, over.Message);

        // Cancelling reverses the return by adding records: the balance goes back to 40, the stock
        // back to 8, the return is stamped CancelledAt, and a new IadeIptal invoice appears.
        var cancel = returns.CancelReturn(ret.ReturnInvoiceId);
        using (var db = Db())
        {
            Assert.Equal(40d, db.Customers.Single(c => c.Id == cid).CurrentBalance);
            Assert.Equal(8, db.Products.Single(p => p.Id == a.Id).Quantity);
            Assert.NotNull(db.Invoices.Single(i => i.Id == ret.ReturnInvoiceId).CancelledAt);
            Assert.Equal(InvoiceTypes.IadeIptal, db.Invoices.Single(i => i.Id == cancel.CancelInvoiceId).InvoiceType);
            Assert.Equal(3, db.Invoices.Count());   // hiçbir şey silinmez
            // Three ledger rows: the debt, the refund credit and the cancellation's entry.
            Assert.Equal(3, db.CustomerLedger.Count());
        }
        // A return can be cancelled only once; after that both A units are returnable again.
        Assert.Throws<InvalidOperationException>(() => returns.CancelReturn(ret.ReturnInvoiceId));
        Assert.Equal(2, returns.GetReturnableItems(sale.InvoiceId).Single(i => i.ProductId == a.Id).ReturnableQty);
    }

    // Faturalar tablosu başka bir bağlantıda kilitliyken aynı işlem iki kez başlar; ikisi de kilidi bekleyince kilit bırakılır.
    private (List<int> Done, int Refused) TwiceAtOnce(Func<int> action)
    {
        var runs = new List<Task<int>>();
        using (var holder = new NpgsqlConnection(_cs))
        {
            holder.Open();
            using var tx = holder.BeginTransaction();
            // In PostgreSQL, SHARE ROW EXCLUSIVE conflicts with itself and with the ROW EXCLUSIVE
            // lock that writes take. Each action therefore blocks at its first lock on invoices
            // while this transaction is open.
            new NpgsqlCommand("LOCK TABLE invoices IN SHARE ROW EXCLUSIVE MODE", holder, tx).ExecuteNonQuery();
            runs.Add(Task.Run(action));
            runs.Add(Task.Run(action));
            using var waiting = new NpgsqlCommand("SELECT count(*) FROM pg_locks WHERE NOT granted", holder, tx);
            while ((long)waiting.ExecuteScalar()! < 2) Thread.Sleep(20);
            tx.Commit();
        }
        var done = new List<int>();
        var refused = 0;
        // Result rethrows a failure wrapped in AggregateException. Only an inner
        // InvalidOperationException counts as a refusal; any other exception fails the test.
        foreach (var t in runs)
            try { done.Add(t.Result); }
            catch (AggregateException e) when (e.InnerException is InvalidOperationException) { refused++; }
        return (done, refused);
    }

    [Fact]
    public void SameReturnOrCancelFromTwoTills_OnlyOneGoesThrough()
    {
        var (a, _) = TwoGoods();
        // The sale is 2 units, and the first return leaves exactly one returnable unit, so two
        // requests for it cannot both succeed.
        var sale = Sales.CompleteSale(new SaleRequest([Line(a, 2, 10m)], 20m, "Nakit", null, null!));
        var returns = new ReturnService(Db);
        var itemId = returns.GetReturnableItems(sale.InvoiceId).Single().InvoiceItemId;
        returns.RegisterReturn(new ReturnRequest(sale.InvoiceId, [new ReturnLine(itemId, 1)], null));

        var (done, refused) = TwiceAtOnce(() =>
            returns.RegisterReturn(new ReturnRequest(sale.InvoiceId, [new ReturnLine(itemId, 1)], null)).ReturnInvoiceId);
        // Once the lock is released, the second request must see the first one's effect and
        // refuse.
        Assert.Equal(1, refused);
        var retId = Assert.Single(done);
        (done, refused) = TwiceAtOnce(() => returns.CancelReturn(retId).CancelInvoiceId);
        Assert.Equal((1, 1), (done.Count, refused));
        using var db = Db();
        // Trace: 10 − 2 sold + 1 first return + 1 raced return − 1 cancelled = 9.
        Assert.Equal(9, db.Products.Single(p => p.Id == a.Id).Quantity); // 10 - 2 satış + 1 iade
    }

    [Fact]
    public void SplitPayment_CashPlusAccount_OnlyAccountPartIsDebt_AndReturnRefundsCashFirstFromLedger()
    {
        var (a, _) = TwoGoods();
        var cid = NewCustomer();
        // 50 is due, and 30 of it is the "Veresiye" second payment, so the cash share is 50 − 30 =
        // 20.
        var sale = Sales.CompleteSale(new SaleRequest([Line(a, 5, 10m)], 50m, "Nakit", cid, "Ayşe Yılmaz", 0m, "Veresiye", 30m));

        using (var db = Db())
        {
            var inv = db.Invoices.Single(i => i.Id == sale.InvoiceId);
            // Paid keeps only the cash share of 20; the ledger and the balance carry only the 30.
            Assert.Equal(20d, inv.Paid);
            Assert.Equal("Veresiye", inv.Payment2Type);
            Assert.Equal(30d, inv.Payment2Amount);
            Assert.Equal(30d, db.CustomerLedger.Single().Amount);
            Assert.Equal(30d, db.Customers.Single(c => c.Id == cid).CurrentBalance);
        }
        // Tamamı iade edilince 30 borçtan düşülür, 20 nakit iade edilir.
        var returns = new ReturnService(Db);
        var item = returns.GetReturnableItems(sale.InvoiceId).Single();
        // Returning all 5 units refunds 50. The 30 clears the debt to 0 and the other 20 is the
        // second amount, with the return's first payment type set to the account type.
        var ret = returns.RegisterReturn(new ReturnRequest(sale.InvoiceId, [new ReturnLine(item.InvoiceItemId, 5)], null));
        using (var db = Db())
        {
            Assert.Equal(0d, db.Customers.Single(c => c.Id == cid).CurrentBalance);
            var r = db.Invoices.Single(i => i.Id == ret.ReturnInvoiceId);
            Assert.Equal(Translations.PaymentAccount, r.PaymentType);
            Assert.Equal(20d, r.Payment2Amount);
        }

        // CompleteSale refuses both shapes below: a second "Nakit" payment beside "Nakit", and a
        // "Veresiye" sale with no customer id.
        Assert.Throws<InvalidOperationException>(() =>
            Sales.CompleteSale(new SaleRequest([Line(a, 1, 10m)], 10m, "Nakit", null, null!, 0m, "Nakit", 5m)));
        Assert.Throws<InvalidOperationException>(() =>
            Sales.CompleteSale(new SaleRequest([Line(a, 1, 10m)], 10m, "Veresiye", null, null!)));
    }

    [Fact]
    public void Reprint_WithCartDiscount_ShowsTotalsVatSplitAndChange_AndReturnSlipPrints()
    {
        var (a, b) = TwoGoods();
        var s = new AppSettings { StoreName = "Kırtasiye Dünyası", StoreAddress = "Çarşı Cd. 5", ReceiptFooter = "Teşekkürler" };
        // B's line is copied with VAT 10. 3×12.5 + 40 = 77.5, the 7.5 cart discount leaves 70, and
        // 100 tendered gives 30 change.
        var res = Sales.CompleteSale(new SaleRequest([Line(a, 3, 12.5m), Line(b, 1, 40m) with { VatRate = 10m }], 100m, "Nakit", null, null!, 7.5m));
        Assert.Equal((70m, 30m), (res.Total, res.Change));

        // Satış geçmişinden yeniden basılan fiş.
        var hist = new SalesHistoryService(Db);
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var row = hist.GetSales(today, today).Single(r => r.Id == res.InvoiceId);
        // isCopy true makes the rebuilt receipt carry the copy note.
        var reprint = SalesHistoryService.BuildReceipt(row, hist.GetItems(row.Id), s, isCopy: true);
        Assert.Equal(Ui.Copy, reprint.CopyNote);
        // Blank lines are dropped first; every printed line must fit in 32 characters.
        var rows = ReceiptFormatter.Format(reprint).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.All(rows, r => Assert.True(r.Length <= 32, r));
        Assert.Contains(rows, r => r.StartsWith("Ara Toplam") && r.EndsWith("77,50 TL"));
        Assert.Contains(rows, r => r.StartsWith("İndirim") && r.EndsWith("-7,50 TL"));
        Assert.Contains(rows, r => r.StartsWith("TOPLAM") && r.EndsWith("70,00 TL"));
        // 37,50 ve 40 brüt; 7,50 indirim oranla paylaşılır: 33,87 (%20) ve 36,13 (%10).
        Assert.Contains(rows, r => r.StartsWith("KDV %10") && r.EndsWith("3,28 TL"));
        Assert.Contains(rows, r => r.StartsWith("KDV %20") && r.EndsWith("5,65 TL"));
        Assert.Contains(rows, r => r.StartsWith("Alınan") && r.EndsWith("100,00 TL"));
        Assert.Contains(rows, r => r.StartsWith("Para Üstü") && r.EndsWith("30,00 TL"));

        var returns = new ReturnService(Db);
        var item = returns.GetReturnableItems(res.InvoiceId).First();
        // One unit of the first returnable line is returned.
        var ret = returns.RegisterReturn(new ReturnRequest(res.InvoiceId, [new ReturnLine(item.InvoiceItemId, 1)], null));
        var slip = ReceiptFormatter.Format(returns.BuildReturnReceipt(ret.ReturnInvoiceId, s));
        Assert.Contains(Translations.ReturnSlipTitle, slip);
        Assert.Contains(res.InvoiceNumber, slip);
        // The refund is formatted with Turkish separators and a " TL" suffix, as the slip prints
        // it.
        Assert.Contains(ret.RefundTotal.ToString("#,##0.00", new System.Globalization.CultureInfo("tr-TR")) + " TL", slip);
    }

    [Fact]
    public void SalesHistory_ListsSalesAndReturns_WithCostFromPurchasePrice()
    {
        var (a, b) = TwoGoods();
        using (var db = Db())
        {
            // Only A gets a purchase price (6); B has none.
            db.Set<ProductPrice>().Add(new ProductPrice { ProductId = a.Id, PriceType = PriceTypes.Purchase, Price = 6 });
            db.SaveChanges();
        }
        var s1 = Sales.CompleteSale(new SaleRequest([Line(a, 2, 10m)], 20m, "Nakit", null, null!));
        // 10 + 5 = 15 charged on card, with a second payment of 5 in cash.
        var s2 = Sales.CompleteSale(new SaleRequest([Line(a, 1, 10m), Line(b, 1, 5m)], 15m, "Kredi Karti", null, null!, 0m, "Nakit", 5m));
        var returns = new ReturnService(Db);
        var ret = returns.RegisterReturn(new ReturnRequest(s1.InvoiceId,
            [new ReturnLine(returns.GetReturnableItems(s1.InvoiceId).Single().InvoiceItemId, 1)], null));

        var hist = new SalesHistoryService(Db);
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var rows = hist.GetSales(today, today);
        // Three rows: both sales and the return invoice, all dated today.
        Assert.Equal(3, rows.Count);
        var first = rows.Single(r => r.Id == s1.InvoiceId);
        Assert.Equal(20m, first.Total);
        // Cost 2 × 6 = 12 and profit 20 − 12 = 8.
        Assert.Equal(12m, first.Cost);
        Assert.Equal(8m, first.Profit);
        Assert.Equal("Satış", first.Type);
        Assert.Null(rows.Single(r => r.Id == s2.InvoiceId).Cost);       // b'nin alış fiyatı yok
        // Both payment types are joined with " + ".
        Assert.Equal("Kredi Karti + Nakit", rows.Single(r => r.Id == s2.InvoiceId).Payment);
        Assert.Equal(InvoiceTypes.Iade, rows.Single(r => r.Id == ret.ReturnInvoiceId).InvoiceType);
        Assert.Equal(2, hist.GetItems(s2.InvoiceId).Count);
        // A range with no invoices gives an empty list.
        Assert.Empty(hist.GetSales("2000-01-01", "2000-01-02"));
    }

    [Fact]
    public void SchoolList_SavedFromCartAndLoadedWithRetailPrices()
    {
        var (a, b) = TwoGoods();
        var svc = new SchoolListService(Db);
        // Cart pairs are product id and quantity; the call returns the list id.
        var id = svc.SaveFromCart("5-A Listesi", "Atatürk İO", "5-A", [(a.Id, 2), (b.Id, 20)]);

        var list = Assert.Single(svc.GetAll());
        // ItemCount counts products (2), not units.
        Assert.Equal((id, "5-A Listesi", 2), (list.Id, list.Name, list.ItemCount));
        var items = svc.GetItems(id);
        // The list item price equals the product's price as ProductService reports it.
        Assert.Equal(new ProductService(Db).GetDetail(a.Id)!.Price, items.Single(i => i.ProductId == a.Id).Price);
        // Availability compares the requested quantity to stock: 2 ≤ 10 is available.
        Assert.True(items.Single(i => i.ProductId == a.Id).IsAvailable);
        Assert.False(items.Single(i => i.ProductId == b.Id).IsAvailable);   // 20 istenir, 10 var

        // Delete removes the list from GetAll.
        svc.Delete(id);
        Assert.Empty(svc.GetAll());
    }
    // Ana sayfanın gün kartları: HomeViewModel'in okuduğu servisler.
    [Fact]
    public void Dashboard_DayFigures_RevenueSalesAndOpenCredit()
    {
        var (a, b) = TwoGoods();
        var cid = NewCustomer();
        // Cash sale of 2×10 = 20, then a 25 account sale for the customer.
        var cash = Sales.CompleteSale(new SaleRequest([Line(a, 2, 10m)], 20m, "Nakit", null, null!));
        Sales.CompleteSale(new SaleRequest([Line(b, 1, 25m)], 25m, "Veresiye", cid, "Ayşe Yılmaz"));
        var returns = new ReturnService(Db);
        returns.RegisterReturn(new ReturnRequest(cash.InvoiceId,
            [new ReturnLine(returns.GetReturnableItems(cash.InvoiceId).Single().InvoiceItemId, 1)], null));

        // A 5 collection against the 25 debt.
        new CustomerLedgerService(Db).AddPayment(cid, 5m, "Nakit", "Tahsilat");

        var day = new DailyReportService(Db).Get(DateTime.Today.ToString("yyyy-MM-dd"));
        // Two sales total 20 + 25 = 45; Collections holds only the 5 from AddPayment.
        Assert.Equal((2, 45m, 5m), (day.SaleCount, day.Total, day.Collections));
        Assert.Equal(-10m, day.Returns);
        // Nakit is 20 − 10 returned = 10; the 5 collection is not added to it.
        Assert.Equal(10m, day.ByPayment.Single(p => p.PaymentType == "Nakit").Amount);
        // Open credit sums positive balances: 25 − 5 = 20.
        Assert.Equal(20m, new CustomerService(Db).GetAll().Where(c => c.Balance > 0).Sum(c => c.Balance));
    }
}
