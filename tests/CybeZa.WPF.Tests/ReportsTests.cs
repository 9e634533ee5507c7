using ClosedXML.Excel;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;

namespace CybeZa.WPF.Tests;

public class ReportsTests
{
    // Bugün: nakit satış (2×A + 1×B = 70), kartlı satış (3×A = 30), nakit satıştan 1×A iadesi,
    // kartlı satıştan 1×A iadesi ve iptali, 40 TL veresiye tahsilatı, 15 TL gider.
    // A: Kırtasiye, alış 6, satış 10, KDV %20; B: Oyuncak, alış 20, satış 50, KDV %10.
    private static Func<EczaDbContext> DayOfTrade()
    {
        // Returns the context factory rather than a context, so each service and each test opens
        // its own short-lived context over the same seeded database.
        var db = TestDb.NewDb();
        Product a, b;
        using (var ctx = db())
        {
            a = new Product { Name = "Defter", Category = "Kırtasiye", Quantity = 10, VatRate = 20 };
            b = new Product { Name = "Top", Category = "Oyuncak", Quantity = 10, VatRate = 10 };
            ctx.Products.AddRange(a, b);
            // Saving here comes before the prices because ProductId is read from a.Id and b.Id,
            // which EF Core fills in only when the products are saved.
            ctx.SaveChanges();
            ctx.Set<ProductPrice>().AddRange(
                new ProductPrice { ProductId = a.Id, PriceType = PriceTypes.Purchase, Price = 6 },
                new ProductPrice { ProductId = b.Id, PriceType = PriceTypes.Purchase, Price = 20 });
            var c = new Customer { Name = "Ayşe" };
            ctx.Customers.Add(c);
            ctx.SaveChanges();
            // This 40 Credit entry, stamped with the current time, is what the daily report counts
            // as Collections. It is written directly rather than through a payment service.
            ctx.CustomerLedger.Add(new CustomerLedgerEntry { CustomerId = c.Id, EntryType = LedgerEntryType.Credit, Amount = 40,
                CreatedAt = DateTime.Now.ToString(DateFormats.AppDateTime) });
            ctx.SaveChanges();
        }
        var sales = new SalesService(db);
        // L takes the VAT rate from the product, so A lines carry 20 and B lines carry 10, which
        // drives the per-rate split asserted later.
        SaleLine L(Product p, int q, decimal price) => new(p.Id, p.Name, "", q, price, (decimal)p.VatRate, false);
        // Cash sale is 2×10 + 1×50 = 70, paid exactly; card sale is 3×10 = 30. Both must exist
        // before any return, because returns look up returnable items by invoice id.
        var cash = sales.CompleteSale(new SaleRequest([L(a, 2, 10m), L(b, 1, 50m)], 70m, "Nakit", null, null!));
        var card = sales.CompleteSale(new SaleRequest([L(a, 3, 10m)], 30m, "Kredi Karti", null, null!));
        var returns = new ReturnService(db);
        // Picks the sale's returnable line for product A and returns one unit of it; Single fails
        // if A sits on more than one line.
        ReturnResult ReturnOneA(int saleId) => returns.RegisterReturn(new ReturnRequest(saleId,
            [new ReturnLine(returns.GetReturnableItems(saleId).Single(i => i.ProductId == a.Id).InvoiceItemId, 1)], null));
        ReturnOneA(cash.InvoiceId);
        // The card-side return is cancelled at once, so it must leave no trace in net revenue or
        // in the card payment total.
        returns.CancelReturn(ReturnOneA(card.InvoiceId).ReturnInvoiceId);
        new ExpenseService(db).Add(DateTime.Today.ToString("yyyy-MM-dd"), "Yemek", 15m, null);
        return db;
    }

    [Fact]
    public void DailyClosingOfADayWithSalesReturnsAndCollection()
    {
        var db = DayOfTrade();
        var r = new DailyReportService(db).Get(DateTime.Today.ToString("yyyy-MM-dd"));

        // SaleCount 2 counts only the sales. Total 100 = 70 + 30. Returns −10 is only the kept
        // cash return, since the card return and its cancellation offset each other.
        Assert.Equal(2, r.SaleCount);
        Assert.Equal(100m, r.Total);
        Assert.Equal(-10m, r.Returns);
        Assert.Equal(40m, r.Collections);
        // Nakit iade nakitten düşer; iptal edilen iade geri eklenir.
        Assert.Equal([("Nakit", 60m), ("Kredi Karti", 30m)], r.ByPayment.Select(p => (p.PaymentType, p.Amount)));
        // VAT is backed out of gross. Rate 10 holds 50 × 10/110 ≈ 4.55. Rate 20 holds A's net 40,
        // and 6.66 rather than 6.67 matches rounding each line first (20→3.33, 30→5.00, −10→−1.67)
        // and then summing.
        Assert.Equal([(10m, 50m, 4.55m), (20m, 40m, 6.66m)], r.ByVat.Select(v => (v.Rate, v.Gross, v.Vat)));
        // 4.55 + 6.66 = 11.21.
        Assert.Equal(11.21m, r.VatTotal);
        // Ön muhasebe ve kategori raporu aynı günün net cirosunu verir.
        Assert.Equal(r.Total + r.Returns, new AccountingReportService(db).GetSummary(r.Date, r.Date).Revenue);
        Assert.Equal(r.Total + r.Returns, new AccountingReportService(db).GetCategoryBreakdown(r.Date, r.Date).Sum(c => c.Revenue));
    }

    [Fact]
    public void CancelledReturnIsNettedOutInAccountingAndCategoryReports()
    {
        var db = DayOfTrade();
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var acc = new AccountingReportService(db);

        var sum = acc.GetSummary(today, today);
        Assert.Equal(2, sum.SaleCount);
        // Revenue 90 = 100 − 10. KnownCost 44 = 4 net units of A × 6 + 1 unit of B × 20, so the
        // unit from the cancelled return counts as sold again. Gross profit is 46; minus the 15
        // expense it gives 31.
        Assert.Equal(90m, sum.Revenue);
        Assert.Equal(44m, sum.KnownCost);
        Assert.Equal(46m, sum.GrossProfit);
        Assert.Equal(15m, sum.ExpenseTotal);
        Assert.Equal(31m, sum.NetProfit);
        // Zero, because both products got a purchase price in DayOfTrade.
        Assert.Equal(0, sum.ItemsWithUnknownCost);

        var cats = acc.GetCategoryBreakdown(today, today);
        // Oyuncak comes first with the larger revenue. Kırtasiye revenue 40 and profit 16 (40 −
        // 4×6) are net of the kept return, while its Quantity 5 is the 2 + 3 units sold.
        Assert.Equal([("Oyuncak", 50m, 30m, 1), ("Kırtasiye", 40m, 16m, 5)],
            cats.Select(c => (c.Category, c.Revenue, c.Profit, c.Quantity)));
        // A one-day range yields exactly one series point, carrying the summary's 90 revenue and
        // 46 profit.
        Assert.Equal((90m, 46m), acc.GetDailySeries(today, today).Select(p => (p.Revenue, p.Profit)).Single());
    }

    [Fact]
    public void ExpensesAddPeriodTotalAndDelete()
    {
        var svc = new ExpenseService(TestDb.NewDb());
        var rent = svc.Add("2026-02-01", "Kira", 1000m, null);
        svc.Add("2026-02-10", "Yemek", 85.5m, "öğle");
        svc.Add("2026-02-11", "Yemek", 14.5m, null);
        svc.Add("2026-03-01", "Kira", 1000m, null);
        // A zero amount is refused, and the totals below show nothing was stored for it.
        Assert.Throws<InvalidOperationException>(() => svc.Add("2026-02-12", "Yemek", 0m, null));

        // February total is 1000 + 85.5 + 14.5 = 1100; the March rent falls outside the range.
        Assert.Equal(1100m, svc.GetTotal("2026-02-01", "2026-02-28"));
        // Rows come newest date first.
        Assert.Equal(["2026-02-11", "2026-02-10", "2026-02-01"], svc.GetForPeriod("2026-02-01", "2026-02-28").Select(e => e.Date));
        // Yemek sums 85.5 + 14.5 = 100 and is listed after Kira's 1000.
        Assert.Equal([("Kira", 1000m), ("Yemek", 100m)], svc.GetCategoryTotals("2026-02-01", "2026-02-28"));

        // Add returned the new row's key, which Delete takes; after it only Yemek's 100 remains.
        svc.Delete(rent);
        Assert.Equal(100m, svc.GetTotal("2026-02-01", "2026-02-28"));

        // Tarihsiz gider bugüne, karşılaştırılan "yyyy-MM-dd" biçiminde yazılır.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // The blank category is stored as "Diğer". Single also proves this row is the only one
        // dated today in this fresh database.
        svc.Add("", "", 5m, null);
        Assert.Equal("Diğer", svc.GetForPeriod(today, today).Single().Category);
    }

    [Fact]
    public void TodosAddDoneDeleteAndTheDaysList()
    {
        var svc = new TodoService(TestDb.NewDb());
        // Add returns the new task id, which SetDone and Delete use below; the note and due date
        // may be null.
        var id = svc.Add("Kargo gönder", "iki koli", "2026-03-05");
        svc.Add("Vitrin", null, "2026-03-20");
        svc.Add("Tarihsiz", null, null);
        // A title of only whitespace is refused.
        Assert.Throws<InvalidOperationException>(() => svc.Add("  "));

        Assert.Equal(["Kargo gönder"], svc.GetForDate("2026-03-05").Select(t => t.Title));
        // Only dated tasks appear, each date once and within the range; the undated task adds
        // nothing.
        Assert.Equal(["2026-03-05", "2026-03-20"], svc.GetDatesWithTasks("2026-03-01", "2026-03-31"));
        // Geçmiş tarihli bekleyen görev gecikmiştir ve listenin başında durur.
        Assert.True(svc.GetAll()[0].IsOverdue);

        svc.SetDone(id, true);
        // Done tasks are hidden unless includeDone is true, so 2 of the 3 stay visible.
        Assert.Equal(2, svc.GetAll().Count);
        Assert.Equal(3, svc.GetAll(includeDone: true).Count);
        // The finished task's date drops out, because only pending tasks mark a day.
        Assert.Equal(["2026-03-20"], svc.GetDatesWithTasks("2026-03-01", "2026-03-31"));
        Assert.True(svc.GetForDate("2026-03-05").Single().IsDone);

        // Delete removes the row entirely, so even includeDone now counts 2.
        svc.Delete(id);
        Assert.Empty(svc.GetForDate("2026-03-05"));
        Assert.Equal(2, svc.GetAll(includeDone: true).Count);
    }

    [Fact]
    public void DateRangePresetsAndPill()
    {
        // wed is a Wednesday. BuHafta runs from Monday the 12th to the reference day, and GecenAy
        // is the whole previous calendar month. Son30Gun spans 16 Dec to 14 Jan inclusive: 16 + 14
        // = 30 days.
        var wed = new DateTime(2026, 1, 14);
        Assert.Equal((new DateTime(2026, 1, 12), wed), DateRangePresets.Hesapla(DateRangePreset.BuHafta, wed));
        Assert.Equal((new DateTime(2025, 12, 1), new DateTime(2025, 12, 31)), DateRangePresets.Hesapla(DateRangePreset.GecenAy, wed));
        Assert.Equal((new DateTime(2025, 12, 16), wed), DateRangePresets.Hesapla(DateRangePreset.Son30Gun, wed));

        // Eslesen maps a range back to a preset relative to the given day. 1–14 Jan is this month
        // so far, and yesterday alone is Dun; 2–14 Jan matches none, so the result is null.
        Assert.Equal(DateRangePreset.BuAy, DateRangePresets.Eslesen(new DateTime(2026, 1, 1), wed, wed));
        Assert.Equal(DateRangePreset.Dun, DateRangePresets.Eslesen(wed.AddDays(-1), wed.AddDays(-1), wed));
        Assert.Null(DateRangePresets.Eslesen(new DateTime(2026, 1, 2), wed, wed));

        // MinValue to MaxValue.Date is the all-time range, shown as "Tümü". A single day prints
        // dd.MM.yyyy, and a range within one month prints only the start day before the full end
        // date.
        Assert.Equal("Tümü", DateRangePresets.PillMetni(DateTime.MinValue, DateTime.MaxValue.Date));
        Assert.Equal("14.01.2026", DateRangePresets.PillMetni(wed, wed));
        Assert.Equal("1 – 14.01.2026", DateRangePresets.PillMetni(new DateTime(2026, 1, 1), wed));
    }

    [Fact]
    public void ExcelExportHasItsSheetsRowsAndTotals()
    {
        var b = new ExcelReportBuilder("GİDERLER", "2026-01-01 - 2026-01-31");
        var ws = b.AddSheet("Giderler");
        // The table starts at row 4, so the headers land on row 5, the data on rows 6–7 and the
        // total on row 8. moneyColumns is zero-based: index 2 is the third column.
        b.WriteTable(ws, 4, "GİDERLER", ["Tarih", "Kategori", "Tutar"],
            [["2026-01-02", "Kira", 1000m], ["2026-01-03", "Yemek", 85.5m]],
            moneyColumns: [2], totalRow: ["Toplam", null, 1085.5m]);
        // The second sheet passes no money columns and no total row, so both are optional.
        b.WriteTable(b.AddSheet("Kategori Toplamları"), 4, "KATEGORİ", ["Kategori", "Tutar"], [["Kira", 1000m]]);
        // A GUID name keeps concurrent runs from sharing a file; the file is deleted at the end.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        b.Save(path);

        using var wb = new XLWorkbook(path);
        Assert.Equal(["Giderler", "Kategori Toplamları"], wb.Worksheets.Select(w => w.Name));
        var s = wb.Worksheet("Giderler");
        // Row 2 holds the builder's title and period joined by an em dash.
        Assert.Equal("GİDERLER — 2026-01-01 - 2026-01-31", s.Cell(2, 1).GetString());
        Assert.Equal("Tutar", s.Cell(5, 3).GetString());
        Assert.Equal("Kira", s.Cell(6, 2).GetString());
        Assert.Equal(85.5, s.Cell(7, 3).GetDouble());
        Assert.Equal("#,##0.00 ₺", s.Cell(7, 3).Style.NumberFormat.Format);
        Assert.Equal("Toplam", s.Cell(8, 1).GetString());
        Assert.Equal(1085.5, s.Cell(8, 3).GetDouble());
        // The total row is bold, while the money format is checked on a data cell above.
        Assert.True(s.Cell(8, 3).Style.Font.Bold);
        File.Delete(path);
    }
}
