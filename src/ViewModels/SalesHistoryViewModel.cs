/*
 * Loads sales for a date range from SalesHistoryService into _all, narrows them by the search text
 * into Sales, and totals whatever the grid's default collection view still shows after its column
 * filters. A date change queries the database again. A search change only refilters in memory.
 * Every refilter selects the first visible sale, which loads that sale's line items and item
 * totals. Commands export the visible rows to Excel, reprint a receipt according to the invoice
 * type, copy the sale number, and open the detail or return window, reloading the list when that
 * window reports a change.
 */
using System.Windows.Data;
using System.Collections.ObjectModel;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;
using CybeZa.WPF.Services.Reporting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CybeZa.WPF.ViewModels;

public partial class SalesHistoryViewModel : BaseViewModel
{
    /// <summary>
    /// The service is given a factory for new EczaDbContext instances rather than a single context.
    /// </summary>
    private readonly SalesHistoryService _svc =
        new(() => new CybeZa.WPF.Data.EczaDbContext());

    /// <summary>Sıkı modda satırlar alçak.</summary>
    public double RowHeight => IsCompact ? 32 : 42;

    // Sayfa açılışındaki tarih aralığı — "varsayılan" geri sarma hedefi.
    private readonly DateTime _varsayilanFrom;
    /// <summary>
    /// Set once in the constructor; HasActiveFilters compares against these and Temizle restores
    /// them.
    /// </summary>
    private readonly DateTime _varsayilanTo;

    /// <summary>
    /// Last database result; ApplyFilter rebuilds Sales from it without querying again.
    /// </summary>
    private List<SaleRow> _all = new();
    public ObservableCollection<SaleRow> Sales { get; } = new();
    public ObservableCollection<SaleItemRow> Items { get; } = new();

    [ObservableProperty] private SaleRow? _selectedSale;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;

    // Sıkı satır modu + sütun filtresi.
    [ObservableProperty] private bool _isCompact;
    [ObservableProperty] private bool _hasColumnFilters;

    // Alt toplam şeridi — filtrelenmiş satışlar.
    [ObservableProperty] private int _salesCount;
    [ObservableProperty] private decimal _totalSum;
    [ObservableProperty] private decimal _profitSum;
    [ObservableProperty] private decimal _costSum;

    // Seçili satışın kalemleri — adet + tutar + kâr.
    [ObservableProperty] private int _itemCount;
    [ObservableProperty] private decimal _itemTotalSum;
    [ObservableProperty] private decimal _itemProfitSum;
    [ObservableProperty] private string _reprintInfo = "";

    public SalesHistoryViewModel()
    {
        // Varsayılan: bu ay.
        (_varsayilanFrom, _varsayilanTo) = DateRangePresets.Hesapla(DateRangePreset.BuAy, DateTime.Today);
        // Backing fields are assigned directly so the generated setters, and with them
        // OnFromDateChanged/OnToDateChanged, do not run; the single explicit Refresh below does
        // the first load.
        _fromDate = _varsayilanFrom;
        _toDate = _varsayilanTo;
        Refresh();
    }

    partial void OnSelectedSaleChanged(SaleRow? value)
    {
        // CanReturnSelected is computed from SelectedSale, so its change is raised by hand.
        OnPropertyChanged(nameof(CanReturnSelected));
        Items.Clear();
        if (value == null)
        {
            ItemCount = 0;
            ItemTotalSum = 0;
            ItemProfitSum = 0;
            return;
        }
        var items = _svc.GetItems(value.Id);
        foreach (var i in items) Items.Add(i);
        ItemCount = items.Count;
        ItemTotalSum = items.Sum(x => x.LineTotal);
        // A null Profit counts as 0, so items without profit data do not void the sum.
        ItemProfitSum = items.Sum(x => x.Profit ?? 0);
    }

    partial void OnSearchTextChanged(string value)
    {
        // Search needs no new query; only the in-memory list is refiltered.
        ApplyFilter();
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    partial void OnFromDateChanged(DateTime value)
    {
        // The date range is the part filtered in the database, so a new start date reloads _all.
        Refresh();
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    partial void OnToDateChanged(DateTime value)
    {
        Refresh();
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    partial void OnIsCompactChanged(bool value) => OnPropertyChanged(nameof(RowHeight));

    [RelayCommand]
    private void Refresh()
    {
        // Tarih aralığı VT'den; satırlarda arama + DataGrid'in kendi sütun filtresi yerelde.
        _all = _svc.GetSales(FromDate.ToString("yyyy-MM-dd"), ToDate.ToString("yyyy-MM-dd"));
        // Refiltering after every load keeps the current search applied to the new rows.
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Null becomes empty and spaces are trimmed; an empty query keeps every row. The match is
        // a case-insensitive substring on four fields, so "ahm" keeps a row whose customer is
        // "Ahmet".
        var q = (SearchText ?? "").Trim();
        Sales.Clear();
        foreach (var r in _all.Where(r =>
            q.Length == 0 || Has(r.SaleNo, q) || Has(r.Customer, q)
            || Has(r.Payment, q) || Has(r.CreatedBy, q)))
            Sales.Add(r);
        // Totals must follow the rebuild of Sales, because they read the view over it.
        RecomputeVisibleAggregates();
    }

    /// <summary>Arama + DataGrid sütun filtresi uygulanmış görünüm.</summary>
    private IEnumerable<SaleRow> VisibleSales() =>
        CollectionViewSource.GetDefaultView(Sales).Cast<SaleRow>();

    private void RecomputeVisibleAggregates()
    {
        // Going through the default view picks up the DataGrid column filters, which Sales alone
        // does not reflect; ToList snapshots it once for the four passes.
        var vis = VisibleSales().ToList();
        SalesCount = vis.Count;
        // Signed subtracts return documents: a sale of 100 and a return of 30 give TotalSum 70.
        // Null Profit and Cost count as 0.
        TotalSum = vis.Sum(r => Signed(r, x => x.Total));
        ProfitSum = vis.Sum(r => Signed(r, x => x.Profit ?? 0));
        CostSum = vis.Sum(r => Signed(r, x => x.Cost ?? 0));
        // İlk görünür satış seçilir.
        SelectedSale = vis.Count > 0 ? vis[0] : null;
    }

    [RelayCommand]
    private void ColumnFilterChanged(bool hasAny)
    {
        // The view has already applied its column filter by now, so only the totals and the
        // selection are recomputed, with no refiltering of Sales.
        HasColumnFilters = hasAny;
        RecomputeVisibleAggregates();
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    /// <summary>"Aktif filtreler" rozeti — tarih aralığı varsayılandan farklı,
    /// arama ya da sütun filtresi var mı.</summary>
    public bool HasActiveFilters =>
        FromDate.Date != _varsayilanFrom.Date || ToDate.Date != _varsayilanTo.Date
        || SearchText.Length > 0 || HasColumnFilters;

    /// <summary>Arama + tarih aralığı varsayılana.</summary>
    [RelayCommand]
    private void Temizle()
    {
        // Each assignment fires its own changed handler, so clearing both dates can run Refresh
        // twice; a value equal to the current one raises nothing.
        SearchText = "";
        FromDate = _varsayilanFrom;
        ToDate = _varsayilanTo;
    }

    /// <summary>
    /// A null field never matches; an empty needle always matches.
    /// </summary>
    private static bool Has(string? hay, string needle) =>
        needle.Length == 0 || (hay?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Only "return" is negated; every other invoice type, "return_cancel" included, adds
    /// positively.
    /// </summary>
    private static decimal Signed(SaleRow r, Func<SaleRow, decimal> sel)
        => r.InvoiceType == "return" ? -sel(r) : sel(r);

    // Yalnızca satış belgesi iade edilebilir.
    public bool CanReturnSelected => SelectedSale?.InvoiceType == "sale";

    // Kâr sütunu yetkiye bağlı.
    private static bool ShowProfit => Session.HasPermission("alan.karlilik");

    [RelayCommand]
    private void ExportExcel()
    {
        // Tabloda görünen satırlar: sütun filtreleri, arama, tarih aralığı.
        var rep = new ExcelReportBuilder("TÜM SATIŞLAR", null);
        var ws = rep.AddSheet("Satışlar");
        var headers = new List<string> { "Satış No", "Tarih", "Tip", "Tahsilat", "Müşteri", "Kullanıcı", "Tutar", "KDV", "Maliyet" };
        // Zero-based indexes of Tutar, KDV and Maliyet; when allowed, Kâr is appended and its
        // index is taken as headers.Count - 1, which is 9.
        var money = new List<int> { 6, 7, 8 };
        if (ShowProfit) { headers.Add("Kâr"); money.Add(headers.Count - 1); }
        // Rows come from the same view as the grid, and the per-row ShowProfit check keeps the
        // cell count equal to the header count.
        var rows = VisibleSales().Select(r =>
        {
            var c = new List<object?> { r.SaleNo, r.Date, r.Type, r.Payment, r.Customer, r.CreatedBy, r.Total, r.Tax, r.Cost };
            if (ShowProfit) c.Add(r.Profit);
            return c.ToArray();
        });
        rep.WriteTable(ws, 4, "TÜM SATIŞLAR", headers.ToArray(), rows, money.ToArray());
        var saved = ExcelExportHelper.SaveWithDialog(rep, $"PelmeDex_Satislar_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
        // Null means nothing was saved, and the status text is left as it was.
        if (saved != null) ReprintInfo = saved;
    }

    [RelayCommand]
    private void ReprintReceipt()
    {
        if (SelectedSale == null) { ReprintInfo = "Önce bir satış seçin."; return; }
        var s = SettingsService.Load();
        ReceiptData r;
        string label;
        if (SelectedSale.InvoiceType == "return")
        {
            // Return receipts are built by ReturnService from the return record, not from the sale
            // item rows.
            r = new ReturnService(() => new CybeZa.WPF.Data.EczaDbContext()).BuildReturnReceipt(SelectedSale.Id, s, true);
            label = "İade Fişi " + SelectedSale.SaleNo;
        }
        else if (SelectedSale.InvoiceType == "return_cancel")
        {
            // İade iptali — "İADE İPTAL BELGESİ".
            r = SalesHistoryService.BuildReceipt(SelectedSale, _svc.GetItems(SelectedSale.Id), s, true) with { DocTitle = "İADE İPTAL BELGESİ" };
            label = "İade İptali " + SelectedSale.SaleNo;
        }
        else
        {
            // Any other invoice type, "sale" included, prints as a normal receipt.
            r = SalesHistoryService.BuildReceipt(SelectedSale, _svc.GetItems(SelectedSale.Id), s, true);
            label = "Fiş " + SelectedSale.SaleNo;
        }
        // Print reports success as a bool, which is turned into the status text.
        ReprintInfo = ReceiptRouter.Print(r, s.PrinterName, true, label) ? "✓ Fiş yazdırıldı" : "✗ Yazdırma başarısız";
    }

    /// <summary>Satış no'su panoya — fişten hızlı arama/iade için.</summary>
    [RelayCommand]
    private void CopySaleNo()
    {
        if (SelectedSale == null) return;
        // Clipboard access can throw when another process holds it; the message is shown instead
        // of failing.
        try { System.Windows.Clipboard.SetText(SelectedSale.SaleNo); }
        catch (Exception ex) { ReprintInfo = "Pano hatası: " + ex.Message; }
    }

    /// <summary>Ayrıntı penceresi — değişiklik olduysa liste yenilenir.</summary>
    [RelayCommand]
    private void OpenSaleDetail()
    {
        if (SelectedSale == null) return;
        // True means an edit or return happened; Refresh then reloads and selects the first
        // visible row again.
        if (Views.Sales.SaleDetailWindow.Open(SelectedSale))
            Refresh();   // düzenleme ya da iade oldu — liste tazelensin
    }

    [RelayCommand]
    private void OpenReturn()
    {
        // Repeats the CanReturnSelected rule, so only "sale" documents open the return window.
        if (SelectedSale == null || SelectedSale.InvoiceType != "sale") return;
        if (Views.Sales.ReturnWindow.Open(SelectedSale.Id, SelectedSale.SaleNo))
            Refresh();   // iade tamam — liste tazelensin
    }
}
