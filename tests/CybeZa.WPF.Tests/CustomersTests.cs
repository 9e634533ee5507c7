/*
 * Exercises customer cards and their ledger: opening balances, credit sales, collections with
 * correction and cancellation, the opening-balance dialogs and collection vouchers. The
 * constructor gives each test a new database through TestDb.NewDb, and every service in a test
 * shares that one context factory, so a write by one is read back by the others. A debt opening
 * raises the balance, while a credit ("alacak") opening lowers it: 80 on credit gives -80. Ledger
 * rows come back newest first.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Tests;

public class CustomersTests
{
    private readonly Func<EczaDbContext> _db;
    private readonly CustomerService _customers;
    private readonly CustomerLedgerService _ledger;
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    public CustomersTests()
    {
        _db = TestDb.NewDb();
        _customers = new CustomerService(_db);
        _ledger = new CustomerLedgerService(_db);
    }

    /// <summary>
    /// Passes 0 as the id so SaveDetail stores a new card and returns its id. The parent and title
    /// feed the company-contact checks.
    /// </summary>
    private int NewCustomer(string name, string type = "Bireysel", int? parent = null, string? title = null)
        => _customers.SaveDetail(new CustomerDetail(0, name, type, null, "0555", null, null, null, 1000m, parent, title));

    private decimal Balance(int id) => _customers.GetAll().First(c => c.Id == id).Balance;

    /// <summary>Veresiye satış: satış ekranının kullandığı servisle.</summary>
    private void AccountSale(int customerId, decimal price)
    {
        // Each call adds its own product and sells one unit on account ("Vadeli"), so the balance
        // rises by exactly the price.
        var pid = new ProductService(_db).Add("Defter", null, null, 10, price, 20m, false, null);
        new SalesService(_db).CompleteSale(new SaleRequest(
            [new SaleLine(pid, "Defter", "", 1, price, 20m, false)], 0m, InvoicePayment.Vadeli, customerId, "x"));
    }

    [Fact]
    public void NewCustomerCardWithOpeningBalanceAndCompanyRules()
    {
        // The firm is given a parent and a title, yet its detail later shows both as null, so a
        // "Kurumsal" card keeps neither.
        var firm = NewCustomer("Yıldız Ltd.", "Kurumsal", parent: 999, title: "Müdür");
        var id = NewCustomer("Ayşe Yılmaz", parent: firm, title: "Muhasebe");
        _ledger.AddOpeningBalance(id, 250m, true, null);

        Assert.Equal(250m, Balance(id));
        var devir = Assert.Single(_ledger.GetLedger(id));
        Assert.Equal(("Devir", 250m, 250m), (devir.Type, devir.Amount, devir.BalanceAfter));
        var firmDetail = _customers.GetDetail(firm)!;
        Assert.Equal(((int?)null, (string?)null), (firmDetail.ParentCustomerId, firmDetail.ContactTitle));
        Assert.Equal(firm, Assert.Single(_customers.GetCompanies()).Id);
        Assert.Equal(id, Assert.Single(_customers.GetContacts(firm)).Id);
        Assert.Equal("Yıldız Ltd.", _customers.GetAll().First(c => c.Id == id).ParentName);
    }

    [Fact]
    public void AccountSaleThenCollectionShowsSignedLabelledStatement()
    {
        var id = NewCustomer("Ali Veli");
        AccountSale(id, 100m);
        Assert.Equal(100m, Balance(id));

        var res = _ledger.AddPayment(id, 40m, "Nakit", "Tahsilat");
        Assert.Equal(($"TL-{DateTime.Today:yyyyMMdd}-0001", 100m, 60m), (res.ReceiptNo, res.PreviousBalance, res.NewBalance));
        Assert.Equal(60m, Balance(id));

        var st = _ledger.GetAccountEntries(id, Today, Today);
        // The statement signs collections negative and sales positive, so the amounts sum to the
        // balance of 60. GetLedger and CollectionsOn report the same collection as a positive 40.
        Assert.Equal([("Tahsilat", -40m, 60m), ("Satış", 100m, 100m)], st.Select(e => (e.Type, e.Amount, e.RunningBalance)));
        Assert.Equal(60m, st.Sum(e => e.Amount));
        Assert.Equal(40m, _ledger.GetLedger(id, Today, Today).Where(r => r.Type == "Tahsilat").Sum(r => r.Amount));
        Assert.Equal(40m, _ledger.CollectionsOn(Today));
        Assert.Empty(_ledger.GetAccountEntries(id, "2000-01-01", "2000-12-31"));
    }

    [Fact]
    public void CollectionCanBeCorrectedThenCancelledOnce()
    {
        var id = NewCustomer("Can Kaya");
        _ledger.AddOpeningBalance(id, 100m, true, null);
        var pay = _ledger.AddPayment(id, 30m, "Nakit", "Tahsilat");
        var later = _ledger.AddPayment(id, 10m, "Nakit", "Tahsilat");

        // Opening 100 less 30 and 10 leaves 60. Raising the first collection to 50 gives 100 − 50
        // − 10 = 40, and the later row's BalanceAfter is recomputed to 40 too.
        _ledger.UpdateCollection(pay.LedgerId, 50m);
        Assert.Equal(40m, Balance(id));
        Assert.Equal(40m, _ledger.GetLedger(id).First(r => r.Id == later.LedgerId).BalanceAfter);

        // Cancelling gives the 50 back (40 + 50 = 90). The original row is relabelled, a reversal
        // row lands on top, and only the 10 still counts as today's collection.
        _ledger.CancelCollection(pay.LedgerId);
        Assert.Equal(90m, Balance(id));
        var rows = _ledger.GetLedger(id);
        Assert.Equal("Tahsilat (İptal)", rows.First(r => r.Id == pay.LedgerId).Type);
        Assert.Equal(("Tahsilat iptali", 90m), (rows[0].Type, rows[0].BalanceAfter));
        Assert.Equal(10m, _ledger.CollectionsOn(Today));
        // A cancelled collection can't be cancelled or corrected again, and the reversal row can't
        // be corrected either.
        Assert.Throws<InvalidOperationException>(() => _ledger.CancelCollection(pay.LedgerId));
        Assert.Throws<InvalidOperationException>(() => _ledger.UpdateCollection(pay.LedgerId, 5m));
        Assert.Throws<InvalidOperationException>(() => _ledger.UpdateCollection(rows[0].Id, 5m));
    }

    [Fact]
    public void OpeningBalanceIsOnePerCustomerUntilCancelled()
    {
        var id = NewCustomer("Deniz Ak");
        var closed = new List<bool>();
        OpeningBalanceViewModel Dialog()
        {
            // Each call builds a fresh dialog for 80 on credit and records every RequestClose
            // argument, so the list shows which saves closed their dialog.
            var vm = new OpeningBalanceViewModel(_ledger, id, "Deniz Ak") { Amount = 80m, IsAlacak = true };
            vm.RequestClose += closed.Add;
            return vm;
        }

        Dialog().SaveCommand.Execute(null);
        Assert.Equal(-80m, Balance(id));
        var second = Dialog();
        // A second active opening is refused with a message in Info and no close request, so the
        // list still holds a single true.
        second.SaveCommand.Execute(null);
        Assert.Contains("zaten aktif bir devir", second.Info);
        Assert.Equal([true], closed);

        var devir = _ledger.GetLedger(id).Single();
        // Cancelling returns the balance to 0 and puts a reversal row above the relabelled
        // original. This can happen only once. Afterwards a new opening saves and closes its
        // dialog.
        _ledger.CancelOpeningBalance(devir.Id);
        Assert.Equal(0m, Balance(id));
        Assert.Equal(["Devir İptali", "Devir (İptal)"], _ledger.GetLedger(id).Select(r => r.Type));
        Assert.Throws<InvalidOperationException>(() => _ledger.CancelOpeningBalance(devir.Id));

        Dialog().SaveCommand.Execute(null);
        Assert.Equal([true, true], closed);
    }

    [Fact]
    public void BatchOpeningReusesAnExactNameAndCreatesTheRest()
    {
        var existing = NewCustomer("Mehmet Demir");
        NewCustomer("Mehmet Demirci");
        var vm = new OpeningBalanceBatchViewModel();

        // The lower-case name matches the existing card, so no duplicate is made. The longer name
        // with the same start stays separate, which leaves three cards at the end.
        vm.Name = "mehmet demir";
        Assert.StartsWith("Eşleşen: Mehmet Demir", vm.MatchInfo);
        vm.Amount = 120m;
        vm.SaveEntryCommand.Execute(null);
        vm.Name = "Zeynep Şen"; vm.Amount = 45m; vm.IsAlacak = true;
        vm.SaveEntryCommand.Execute(null);
        vm.Name = "Mehmet Demir"; vm.Amount = 5m;
        // This entry repeats an active opening and is refused. Only two entries remain, totalling
        // 120 debt and 45 credit.
        vm.SaveEntryCommand.Execute(null);

        Assert.Contains("zaten aktif bir devir", vm.Info);
        Assert.Equal((2, 120m, 45m), (vm.Entries.Count, vm.ToplamBorcDevri, vm.ToplamAlacakDevri));
        Assert.Equal(120m, Balance(existing));
        var created = _customers.Search("Zeynep Şen").Single();
        Assert.Equal(("Bireysel", -45m), (created.CustomerType, created.Balance));
        Assert.Equal(3, _customers.GetAll().Count);
    }

    [Fact]
    public void VoucherTextAndCopyMark()
    {
        var id = NewCustomer("Elif Tan");
        // Opening 200 less a 75.50 collection leaves 124,50. The voucher is laid out 32 characters
        // wide with comma decimals, and the original carries no copy mark.
        _ledger.AddOpeningBalance(id, 200m, true, null);
        var pay = _ledger.AddPayment(id, 75.5m, "Kredi Karti", "Tahsilat");
        var settings = new AppSettings { StoreName = "Kırtasiye Dünyası" };

        var text = ReceiptFormatter.FormatVoucher(_ledger.BuildCollectionVoucher(pay.LedgerId, settings), 32);
        Assert.Contains("TAHSİLAT MAKBUZU", text);
        Assert.Contains(pay.ReceiptNo!, text);
        Assert.Contains("Elif Tan", text);
        Assert.Contains("75,50", text);
        Assert.Contains("124,50", text);
        Assert.DoesNotContain("KOPYA", text);

        _ledger.CancelCollection(pay.LedgerId);
        // The copy flag prints the copy heading, and cancellation adds its mark. The last ledger
        // row is the oldest, the opening balance, which is not a collection and so has no voucher.
        var copy = ReceiptFormatter.FormatVoucher(_ledger.BuildCollectionVoucher(pay.LedgerId, settings, true), 32);
        Assert.Contains("ÖDEME FİŞİ KOPYASI", copy);
        Assert.Contains("İPTAL EDİLMİŞ TAHSİLAT", copy);
        var devir = _ledger.GetLedger(id).Last();
        Assert.Throws<InvalidOperationException>(() => _ledger.BuildCollectionVoucher(devir.Id, settings));
    }
}
