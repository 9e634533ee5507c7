/*
 * Shows one customer's ledger entries and purchase history over a date range with a text filter,
 * plus the current balance from the customer record. Refresh rebuilds both lists and their counts
 * and totals, and runs whenever the dates or the search text change. Row commands pass the row's
 * id, type and absolute amount to CollectionRowActions and reload only on success. The two armed
 * ids carry a pending cancel confirmation between clicks, and Refresh clears them. ExportExcel
 * writes the two filtered lists to a two-sheet workbook.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;

namespace CybeZa.WPF.ViewModels;

/// <summary>Müşteri/tedarikçi cari detayı — bakiye + cari hareketleri + alışveriş geçmişi.</summary>
public partial class CustomerAccountViewModel : ObservableObject
{
    /// <summary>
    /// Every service query and the customer lookup in Refresh are keyed by this id.
    /// </summary>
    private readonly int _customerId;
    private readonly CustomerService _customerSvc;
    private readonly CustomerLedgerService _ledgerSvc;
    private readonly SalesHistoryService _salesSvc;

    // Cari hareketleri — tarih aralığı + metin filtresi (bkz. CustomerLedgerService.GetAccountEntries).
    public ObservableCollection<AccountEntry> AccountEntries { get; } = [];
    /// <summary>
    /// Taken from the customer record, so it ignores the date and text filters.
    /// </summary>
    [ObservableProperty] private decimal _currentBalance;
    [ObservableProperty] private bool _hasAccountEntries;

    // Cari hareket toplamı — tutarların net toplamı.
    [ObservableProperty] private int _accountCount;
    /// <summary>
    /// Sum of the filtered entries' signed amounts, so it can differ from CurrentBalance when a
    /// filter is active.
    /// </summary>
    [ObservableProperty] private decimal _accountNet;

    // Alışveriş geçmişi — net toplamda iade faturaları negatif sayılır
    // (bkz. SalesHistoryService.GetForCustomer).
    public ObservableCollection<SaleRow> Sales { get; } = [];
    [ObservableProperty] private bool _hasSales;
    [ObservableProperty] private int _salesCount;
    /// <summary>
    /// Purchases count positive and return invoices negative.
    /// </summary>
    [ObservableProperty] private decimal _salesNet;

    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _customerTypeLabel = "";
    /// <summary>Hesap bakiyesi yönü: pozitif = borçlu (müşteri bize borçlu), negatif /
    /// sıfır = alacaklı.</summary>
    public bool IsDebtor => CurrentBalance > 0;
    /// <summary>İşlem info/durum şeridi — iptal/düzeltme/yazdırma geri bildirimi.</summary>
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private AccountEntry? _selectedAccountEntry;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;

    /// <summary>İki-onayla-iptal: ilk tıklama işaretler, ikincisi onaylar
    /// (bkz. CollectionRowActions.TryCancel).</summary>
    [ObservableProperty] private int? _deleteArmedId;

    /// <summary>Açılış bakiyesi iptali için de ilk tıklama işaretler, ikincisi onaylar
    /// (bkz. CollectionRowActions.TryCancelOpening).</summary>
    [ObservableProperty] private int? _openingArmedId;

    public CustomerAccountViewModel(int customerId, CustomerService customerSvc,
        CustomerLedgerService ledgerSvc, SalesHistoryService salesSvc)
    {
        _customerId = customerId;
        _customerSvc = customerSvc;
        _ledgerSvc = ledgerSvc;
        _salesSvc = salesSvc;
        // Varsayılan: Tüm kayıtlar.
        (_fromDate, _toDate) = DateRangePresets.Hesapla(DateRangePreset.Tumu, DateTime.Today);
        Refresh();
    }

    /// <summary>
    /// IsDebtor is computed from CurrentBalance and has no backing field, so the view must be told
    /// to re-read it.
    /// </summary>
    partial void OnCurrentBalanceChanged(decimal value) => OnPropertyChanged(nameof(IsDebtor));
    /// <summary>
    /// Changing both dates in turn runs two full reloads.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => Refresh();
    partial void OnToDateChanged(DateTime value) => Refresh();
    partial void OnSearchTextChanged(string value) => Refresh();

    [RelayCommand]
    private void Refresh()
    {
        // A reload can change which rows are shown, so a cancel armed before it must not count as
        // the first click afterwards.
        DeleteArmedId = null;
        OpeningArmedId = null;
        // If no customer has this id, the name, type and balance keep their previous values.
        var cust = _customerSvc.GetAll().FirstOrDefault(c => c.Id == _customerId);
        if (cust != null)
        {
            CustomerName = cust.Name;
            CustomerTypeLabel = cust.CustomerType;
            CurrentBalance = cust.Balance;
        }

        var from = FromDate.ToString("yyyy-MM-dd");
        var to = ToDate.ToString("yyyy-MM-dd");
        // A null search box becomes empty, and an empty filter matches every row.
        var filter = (SearchText ?? "").Trim();

        AccountEntries.Clear();
        foreach (var a in _ledgerSvc.GetAccountEntries(_customerId, from, to)
                     .Where(e => Contains(e.Type, filter) || Contains(e.Description, filter)))
            AccountEntries.Add(a);
        HasAccountEntries = AccountEntries.Count > 0;

        Sales.Clear();
        foreach (var s in _salesSvc.GetForCustomer(_customerId, from, to)
                     .Where(s => Contains(s.SaleNo, filter) || Contains(s.Customer, filter) || Contains(s.Payment, filter)))
            Sales.Add(s);
        HasSales = Sales.Count > 0;

        // Counts and totals cover only the rows that passed the filter.
        AccountCount = AccountEntries.Count;
        AccountNet = AccountEntries.Sum(e => e.Amount);
        SalesCount = Sales.Count;
        // Example: a purchase of 100 and a return of 30 give 100 - 30 = 70.
        SalesNet = Sales.Sum(s => s.InvoiceType == "return" ? -s.Total : s.Total);

        // Case-insensitive ordinal substring test, and a null field is treated as empty text.
        static bool Contains(string? hay, string needle) =>
            needle.Length == 0 || (hay ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tahsilat satırını düzenler (bkz. CollectionRowActions.TryEdit); başarılıysa listeyi
    /// yeniler, değilse gerekçeyi Info'ya yazar.</summary>
    [RelayCommand]
    private void EditAccountEntry(AccountEntry? row)
    {
        // A row passed as the command parameter takes precedence over the grid selection.
        row ??= SelectedAccountEntry;
        if (row == null) return;
        // The amount is passed without its sign, so the helper sees the same value for entries
        // stored as positive or negative.
        if (CollectionRowActions.TryEdit(row.Id, row.Type, Math.Abs(row.Amount), CustomerName, out var failInfo))
        {
            Info = "✓ Tahsilat düzeltildi.";
            Refresh();
        }
        else if (failInfo != null)
        {
            Info = failInfo;
        }
    }

    [RelayCommand]
    private void CancelAccountEntry(AccountEntry? row)
    {
        row ??= SelectedAccountEntry;
        if (row == null) return;
        (var removed, DeleteArmedId, var failInfo) = CollectionRowActions.TryCancel(_ledgerSvc, row.Id, row.Type, Math.Abs(row.Amount), DeleteArmedId);
        if (!string.IsNullOrEmpty(failInfo)) Info = failInfo;
        if (removed) Refresh();
    }

    /// <summary>Açılış bakiyesi oluşturma (bkz. Views.Customers.OpeningBalanceWindow).</summary>
    [RelayCommand]
    private void OpenOpeningBalance()
    {
        // The lists reload only when the window returns true.
        if (Views.Customers.OpeningBalanceWindow.Open(_customerId, CustomerName)) Refresh();
    }

    /// <summary>Açılış satırı iptali — ilk tıklama işaretler, ikinci tıklama onaylar.</summary>
    [RelayCommand]
    private void CancelOpening(AccountEntry? row)
    {
        row ??= SelectedAccountEntry;
        if (row == null) return;
        (var removed, OpeningArmedId, var failInfo) = CollectionRowActions.TryCancelOpening(_ledgerSvc, row.Id, row.Type, Math.Abs(row.Amount), OpeningArmedId);
        if (!string.IsNullOrEmpty(failInfo)) Info = failInfo;
        if (removed) Refresh();
    }

    /// <summary>Satırın makbuzunu yazdırır (bkz. CollectionRowActions.TryPrintVoucher); sonucu
    /// Info'ya yazar.</summary>
    [RelayCommand]
    private void PrintVoucher(AccountEntry? row)
    {
        row ??= SelectedAccountEntry;
        if (row == null) return;
        // Any earlier message is replaced by this call's result.
        Info = CollectionRowActions.TryPrintVoucher(_ledgerSvc, row.Id, row.Type, row.ReceiptNo);
    }

    private static string SafeFileNamePart(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character is swapped one for one, so "A/B" becomes "A-B" and the length
        // stays the same.
        return new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
    }

    [RelayCommand]
    private void ExportExcel()
    {
        var rep = new ExcelReportBuilder("MÜŞTERİ HESAP HAREKETLERİ", CustomerName);

        // Sayfa 1 — cari hareketler
        var wsIslemler = rep.AddSheet("Cari Hareketler");
        // The export uses the filtered rows now on screen, and a missing description becomes an
        // empty cell.
        var rows = AccountEntries.Select(e => new object[] { e.Date, e.Type, e.Description ?? "", e.Amount, e.RunningBalance });
        rep.WriteTable(wsIslemler, 4, "CARİ HAREKETLER", ["Tarih", "İşlem", "Açıklama", "Tutar", "Bakiye"],
            rows, moneyColumns: [3, 4]);

        // Sayfa 2 — alışveriş geçmişi
        var wsAlisveris = rep.AddSheet("Alışverişler");
        var faturaRows = Sales.Select(s => new object[] { s.Date, s.SaleNo, s.Type, s.Total });
        rep.WriteTable(wsAlisveris, 4, "ALIŞVERİŞ GEÇMİŞİ", ["Tarih", "Fiş No", "Tip", "Tutar"],
            faturaRows, moneyColumns: [3],
            totalRow: Sales.Count > 0 ? ["Toplam", null!, null!, SalesNet] : null);

        // Info changes only when the helper returns a non-null result.
        var saved = ExcelExportHelper.SaveWithDialog(rep, $"musteri-hesap-{SafeFileNamePart(CustomerName)}.xlsx");
        if (saved != null) Info = saved;
    }
}
