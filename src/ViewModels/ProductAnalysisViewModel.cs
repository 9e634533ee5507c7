/*
 * Loads the best-selling and slow-moving products for the selected report period, then turns them
 * into list rows, a horizontal revenue chart and an Excel workbook. Refresh queries the service
 * and keeps the raw rows in _topRaw and _slowRaw. The display collections, the chart and the
 * export are all built from those stored rows. The card and waste commands call Refresh again only
 * when their window returns true, so the lists show any edits made there.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;
using CybeZa.WPF.Views.Products;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

namespace CybeZa.WPF.ViewModels;

public partial class ProductAnalysisViewModel : ReportPeriodViewModelBase
{
    /// <summary>
    /// This is the bar width in pixels given to the highest-revenue product. Every other product
    /// gets a width in proportion to its revenue.
    /// </summary>
    private const double MaxBarWidth = 220;

    /// <summary>
    /// The factory is passed to the service rather than a single shared context.
    /// </summary>
    private readonly AccountingReportService _svc = new(() => new EczaDbContext());
    /// <summary>
    /// Holds the rows from the last Refresh, so the chart and the export reuse them without running
    /// the query again.
    /// </summary>
    private List<TopProductRow> _topRaw = [];
    private List<SlowMoverRow> _slowRaw = [];

    public ObservableCollection<TopProductDisplayRow> TopProducts { get; } = [];
    public ObservableCollection<SlowMoverDisplayRow> SlowMovers { get; } = [];

    [ObservableProperty] private string _info = "";
    [ObservableProperty] private SlowMoverDisplayRow? _selectedSlowMover;

    [ObservableProperty] private ISeries[] _topProductsSeries = [];
    [ObservableProperty] private Axis[] _topProductsYAxes = [];

    public ProductAnalysisViewModel()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Refresh();
        App.StartupClock.MarkSub("anaekran", "grafik", sw.Elapsed.TotalSeconds);
    }

    [RelayCommand]
    protected override void Refresh()
    {
        var from = FromYmd;
        var to = ToYmd;
        // Asks for at most 10 top products and 20 slow movers.
        _topRaw = _svc.GetTopProducts(from, to, 10);
        _slowRaw = _svc.GetSlowMovers(from, to, 20);

        // Set to 0 when there are no rows, which the check below uses to avoid dividing by zero.
        var maxRev = _topRaw.Count > 0 ? _topRaw.Max(r => r.Revenue) : 0m;

        TopProducts.Clear();
        foreach (var r in _topRaw)
        {
            // Example: revenue 500 against a maximum of 2000 gives 0.25, so the bar is 0.25 × 220
            // = 55 pixels wide.
            var pct = maxRev > 0 ? (double)(r.Revenue / maxRev) : 0;
            // A tilde before the profit marks it as an estimate when the product's cost is
            // unknown.
            var estimateMark = r.CostKnown ? "" : "~";
            TopProducts.Add(new TopProductDisplayRow(
                r.Name,
                r.Quantity,
                $"₺{r.Revenue:N2}",
                $"{estimateMark}₺{r.Profit:N2}",
                r.CostKnown,
                pct * MaxBarWidth,
                r.ProductId));
        }

        SlowMovers.Clear();
        foreach (var r in _slowRaw)
        {
            SlowMovers.Add(new SlowMoverDisplayRow(r.ProductId, r.Name, r.Category ?? "—", r.Stock,
                r.StockValue, r.LastSaleDate ?? "—"));
        }

        BuildChart();
    }

    private void BuildChart()
    {
        // Works on a reversed copy, so _topRaw keeps its order. Labels and values both come from
        // that copy, so each name stays paired with its bar.
        var rows = _topRaw.AsEnumerable().Reverse().ToList();
        TopProductsYAxes = [new Axis
        {
            Labels = rows.Select(r => r.Name).ToArray(),
            LabelsPaint = new SolidColorPaint(ChartPalette.AxisLabel()),
        }];
        TopProductsSeries =
        [
            new RowSeries<double>
            {
                Name = "Ciro",
                Values = rows.Select(r => (double)r.Revenue).ToArray(),
                Fill = new SolidColorPaint(ChartPalette.Series(0)),
            }
        ];
    }

    [RelayCommand]
    private void OpenTopProductCard(TopProductDisplayRow? row)
    {
        // Catches both a null row and a row with no ProductId, and shows a message instead of
        // opening a window.
        if (row?.ProductId is not { } productId)
        {
            Info = "Bu ürünün kartı bulunamadı (silinmiş/serbest kalem).";
            return;
        }
        // The lists are reloaded only if the card window reports true.
        if (ProductCardWindow.Open(productId))
            Refresh();
    }

    [RelayCommand]
    private void ShowTopProductMovements(TopProductDisplayRow? row)
    {
        if (row?.ProductId is not { } productId)
        {
            Info = "Bu ürünün hareketleri bulunamadı (silinmiş/serbest kalem).";
            return;
        }
        ProductMovementsWindow.Open(productId, row.Name);
    }

    [RelayCommand]
    private void OpenSlowMoverCard()
    {
        // Does nothing when no slow mover is selected. The other slow-mover commands follow the
        // same rule.
        if (SelectedSlowMover is not { } row) return;
        if (ProductCardWindow.Open(row.ProductId))
            Refresh();
    }

    [RelayCommand]
    private void ShowSlowMoverMovements()
    {
        if (SelectedSlowMover is not { } row) return;
        ProductMovementsWindow.Open(row.ProductId, row.Name);
    }

    [RelayCommand]
    private void WasteSlowMover()
    {
        if (SelectedSlowMover is not { } row) return;
        // Passes the current stock to the waste window, and reloads the lists when that window
        // returns true.
        if (WasteWindow.Open(row.ProductId, row.Name, row.Stock))
            Refresh();
    }

    [RelayCommand]
    private void ExportExcel()
    {
        var from = FromYmd;
        var to = ToYmd;
        var builder = new ExcelReportBuilder("ÜRÜN ANALİZİ RAPORU", $"{from} - {to}");

        var wsTop = builder.AddSheet("En Çok Satanlar");
        // Exports the stored raw values rather than the formatted display strings. The note column
        // holds the estimate marker for rows with unknown cost.
        var topRows = _topRaw.Select(r => new object[]
            { r.Name, r.Quantity, r.Revenue, r.Profit, r.CostKnown ? "" : "~tahmini" });
        builder.WriteTable(wsTop, 4, "EN ÇOK SATANLAR",
            ["Ürün", "Adet", "Ciro", "Kâr", "Not"], topRows, [2, 3]);

        var wsSlow = builder.AddSheet("Yavaş Gidenler");
        var slowRows = _slowRaw.Select(r => new object[]
            { r.Name, r.Category ?? "—", r.Stock, r.StockValue, r.LastSaleDate ?? "—" });
        builder.WriteTable(wsSlow, 4, "YAVAŞ GİDENLER",
            ["Ürün", "Kategori", "Stok", "Stok Değeri", "Son Satış"], slowRows, [3]);

        var saved = ExcelExportHelper.SaveWithDialog(builder, $"urun-analizi-{from}-{to}.xlsx");
        // Info changes only when the save helper returns a non-null result.
        if (saved != null) Info = saved;
    }
}
