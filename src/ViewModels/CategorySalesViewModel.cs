/*
 * Loads revenue, profit and quantity per category for the selected period through
 * AccountingReportService and caches the list. Refresh runs once from the constructor and is also
 * exposed as a command. Each run rebuilds three views from that cached list: scaled bar rows,
 * table rows and a donut chart. ExportExcel writes the rows from the last Refresh, while its title
 * and file name use the period fields as they currently stand.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;
using ClosedXML.Excel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Win32;

namespace CybeZa.WPF.ViewModels;

public partial class CategorySalesViewModel : ReportPeriodViewModelBase
{
    /// <summary>
    /// The largest revenue gets a bar of this width, and every other bar is scaled against it.
    /// </summary>
    private const double MaxBarWidth = 220;

    private readonly AccountingReportService _svc = new(() => new EczaDbContext());
    private List<CategoryBreakdownRow> _categoryRaw = [];

    [ObservableProperty] private string _info = "";

    public ObservableCollection<CategoryDisplayRow> Categories { get; } = [];
    public ObservableCollection<CategoryTableRow> CategoryTable { get; } = [];

    [ObservableProperty] private ISeries[] _categoryPieSeries = [];

    public CategorySalesViewModel()
    {
        var grafik = Stopwatch.StartNew();
        Refresh();
        // The constructor times its first load and reports the elapsed seconds to the startup
        // clock.
        App.StartupClock.MarkSub("anaekran", "grafik", grafik.Elapsed.TotalSeconds);
    }

    [RelayCommand]
    protected override void Refresh()
    {
        var from = FromYmd;
        var to = ToYmd;

        _categoryRaw = _svc.GetCategoryBreakdown(from, to);

        // Max throws on an empty sequence, so an empty period uses 0 here and every bar gets zero
        // width.
        var maxRevenue = _categoryRaw.Count > 0 ? _categoryRaw.Max(r => r.Revenue) : 0m;

        Categories.Clear();
        CategoryTable.Clear();
        foreach (var r in _categoryRaw)
        {
            // For revenues of 500 and 250, the max is 500, so the fractions are 1.0 and 0.5 and
            // the widths are 220 and 110. If the max is not above zero, every fraction is 0.
            var frac = maxRevenue > 0 ? (double)(r.Revenue / maxRevenue) : 0.0;
            Categories.Add(new CategoryDisplayRow(r.Category, $"₺{r.Revenue:N2}", $"₺{r.Profit:N2}", frac * MaxBarWidth));
            CategoryTable.Add(new CategoryTableRow(r.Category, r.Revenue, r.Profit, r.Quantity));
        }

        BuildChart();
    }

    private void BuildChart()
    {
        // Each category becomes its own single-value pie series, so the slices follow the list
        // order. Colours are picked by index from the palette, and InnerRadius turns the pie into
        // a donut.
        CategoryPieSeries = _categoryRaw.Select((c, i) => (ISeries)new LiveChartsCore.SkiaSharpView.PieSeries<double>
        {
            Name = c.Category,
            Values = [(double)c.Revenue],
            Fill = new SolidColorPaint(ChartPalette.Series(i)),
            InnerRadius = 55,
            DataLabelsPaint = null
        }).ToArray();
    }

    [RelayCommand]
    private void ExportExcel()
    {
        var from = FromYmd;
        var to = ToYmd;
        var rep = new ExcelReportBuilder("KATEGORİ BAZINDA SATIŞ", $"{from} - {to}");
        var ws = rep.AddSheet("Kategoriler");
        var rows = _categoryRaw.Select(r => new object?[] { r.Category, r.Revenue, r.Profit, r.Quantity });
        var footer = new object?[] { "Toplam", _categoryRaw.Sum(r => r.Revenue), _categoryRaw.Sum(r => r.Profit), _categoryRaw.Sum(r => r.Quantity) };
        // The table starts at row 4, and the footer row carries the column sums.
        rep.WriteTable(ws, 4, "KATEGORİ BAZINDA SATIŞ", ["Kategori", "Ciro", "Kâr", "Adet"], rows, moneyColumns: [1, 2], totalRow: footer);
        var saved = ExcelExportHelper.SaveWithDialog(rep, $"kategori-satis-{from}-{to}.xlsx");
        // A null result from the save dialog leaves Info unchanged.
        if (saved != null) Info = saved;
    }
}
