/*
 * Shows an accounting summary and a daily revenue chart for the selected report period, and
 * exports both to an Excel workbook. Refresh loads the summary and the daily points from the
 * report service, then rebuilds the chart axes and series from the stored points. ExportExcel
 * reuses the summary and points kept from the last Refresh rather than querying again. Profit
 * figures, in the chart and in the export, appear only when the session has the "alan.karlilik"
 * permission.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace CybeZa.WPF.ViewModels;

public partial class AccountingViewModel : ReportPeriodViewModelBase
{
    /// <summary>
    /// Checked on every read, so the chart and the export follow the session permission at the
    /// moment they are built.
    /// </summary>
    public bool ShowProfitData => Session.HasPermission("alan.karlilik");

    /// <summary>
    /// The service gets a factory rather than one context, so it can create a context for each
    /// query.
    /// </summary>
    private readonly AccountingReportService _svc =
        new AccountingReportService(() => new EczaDbContext());

    /// <summary>
    /// Points from the last Refresh; both BuildCharts and ExportExcel read this list.
    /// </summary>
    private List<DailyPoint> _dailyRaw = new();

    [ObservableProperty] private AccountingSummary? _summary;
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private ISeries[] _dailySeries = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _dailyXAxes = Array.Empty<Axis>();

    /// <summary>
    /// Loads data at once and reports the elapsed seconds of this first load to the startup clock.
    /// </summary>
    public AccountingViewModel()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Refresh();
        CybeZa.WPF.App.StartupClock.MarkSub("anaekran", "grafik", sw.Elapsed.TotalSeconds);
    }

    [RelayCommand]
    protected override void Refresh()
    {
        // Dates are read once so the summary and the daily series cover the same range.
        var from = FromYmd;
        var to = ToYmd;

        Summary = _svc.GetSummary(from, to);
        _dailyRaw = _svc.GetDailySeries(from, to);
        // Must come after _dailyRaw is assigned, since the charts are built from that list.
        BuildCharts();
    }

    private void BuildCharts()
    {
        // Labels and values come from the same list in the same order, so label i matches point i;
        // each date string is parsed and shown as day.month.
        DailyXAxes = new[] {
            new Axis { Labels = _dailyRaw
                .Select(p => DateTime.Parse(p.Date).ToString("dd.MM")).ToArray(),
                LabelsPaint = new SolidColorPaint(ChartPalette.AxisLabel()) }
        };
        var series = new List<ISeries>();
        series.Add(new ColumnSeries<double>
        {
            Name = "Ciro",
            Values = _dailyRaw.Select(p => (double)p.Revenue).ToArray(),
            Fill = new SolidColorPaint(ChartPalette.Series(0)),
            Stroke = null
        });
        // Without the permission, only the revenue column series is added.
        if (ShowProfitData) {
            var profitColor = ChartPalette.Series(1);
            series.Add(new LineSeries<double>
            {
                Name = "Kâr",
                Values = _dailyRaw.Select(p => (double)p.Profit).ToArray(),
                Fill = null,
                Stroke = new SolidColorPaint(profitColor) { StrokeThickness = 3 },
                GeometryStroke = new SolidColorPaint(profitColor) { StrokeThickness = 3 },
                GeometryFill = new SolidColorPaint(SKColors.White),
                GeometrySize = 7
            });
        }
        DailySeries = series.ToArray();
    }

    [RelayCommand]
    private void ExportExcel()
    {
        // Nothing to export until a Refresh has produced a summary.
        if (Summary is null) return;
        var from = FromYmd;
        var to = ToYmd;
        var builder = new ExcelReportBuilder("ÖN MUHASEBE RAPORU", $"{from} - {to}");

        var summaryRows = new List<object[]> {
            new object[] { "Satış Sayısı", Summary.SaleCount },
            new object[] { "Ciro", Summary.Revenue },
            new object[] { "Maliyet (bilinen)", Summary.KnownCost }
        };
        if (ShowProfitData) {
            summaryRows.Add(new object[] { "Brüt Kâr", Summary.GrossProfit });
            // Written as text with one decimal in the current culture, so 12.34 becomes "%12.3".
            summaryRows.Add(new object[] { "Marj %", $"%{Summary.MarginPercent:N1}" });
        }
        summaryRows.Add(new object[] { "KDV", Summary.VatTotal });
        summaryRows.Add(new object[] { "Fire Maliyeti", Summary.WasteCost });
        summaryRows.Add(new object[] { "Giderler", Summary.ExpenseTotal });
        if (ShowProfitData)
            summaryRows.Add(new object[] { "Net Kazanç", Summary.NetProfit });
        summaryRows.Add(new object[] { "Alış fiyatı girilmemiş satır sayısı",
                                       Summary.ItemsWithUnknownCost });
        // This note row appears only when some sale lines lack a purchase price.
        if (Summary.ItemsWithUnknownCost > 0)
            summaryRows.Add(new object[] { "Not",
                "Alış fiyatı girilmemiş satırlar kâr hesabından hariç tutulmuştur." });

        var ws1 = builder.AddSheet("Özet");
        builder.WriteTable(ws1, 4, "ÖZET", new[] { "Kalem", "Değer" }, summaryRows);

        var ws2 = builder.AddSheet("Günlük Seri");
        if (ShowProfitData) {
            // The total row sums the stored daily points, so it matches the chart.
            builder.WriteTable(ws2, 4, "GÜNLÜK CİRO TRENDİ",
                new[] { "Tarih", "Ciro", "Kâr" },
                _dailyRaw.Select(r => (object[])[r.Date, r.Revenue, r.Profit]),
                moneyColumns: new[] { 1, 2 },
                totalRow: new object[] { "Toplam", _dailyRaw.Sum(r => r.Revenue), _dailyRaw.Sum(r => r.Profit) });
        } else {
            builder.WriteTable(ws2, 4, "GÜNLÜK CİRO TRENDİ",
                new[] { "Tarih", "Ciro" },
                _dailyRaw.Select(r => (object[])[r.Date, r.Revenue]),
                moneyColumns: new[] { 1 },
                totalRow: new object[] { "Toplam", _dailyRaw.Sum(r => r.Revenue) });
        }

        // Info changes only when the save dialog returns a path.
        var path = ExcelExportHelper.SaveWithDialog(builder, $"on-muhasebe-{from}-{to}.xlsx");
        if (path != null) Info = path;
    }
}
