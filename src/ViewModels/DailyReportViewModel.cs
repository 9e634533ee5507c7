/*
 * Loads the end-of-day report for ReportDate, passing the service the date as a hyphen-separated
 * year-month-day string. It then copies the report's VAT and payment lists into the observable
 * collections that the view binds to. Changing the date reloads everything. The export command
 * turns the same report into section/item/count/amount rows on one sheet and saves the file
 * through a dialog, showing the chosen path.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// End-of-day summary: the day's sales with a KDV breakdown, the
/// payment-type split and the cash movements (collections, deposits,
/// returns), with an Excel export.
/// </summary>
public partial class DailyReportViewModel : BaseViewModel
{
    private readonly DailyReportService _svc = new(() => new EczaDbContext());

    public ObservableCollection<VatReportLine> ByVat { get; } = [];

    public ObservableCollection<PaymentBreakdown> ByPayment { get; } = [];

    [ObservableProperty]
    private DateTime _reportDate = DateTime.Today;

    [ObservableProperty]
    private DailyReport? _report;

    [ObservableProperty]
    private string _info = "";

    public DailyReportViewModel()
    {
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        // Report is replaced before the collections are cleared, and it is used directly
        // afterward, so Get is expected to return a report here.
        Report = _svc.Get(ReportDate.ToString("yyyy-MM-dd"));
        ByVat.Clear();
        ByPayment.Clear();
        foreach (var v in Report.ByVat)
            ByVat.Add(v);
        foreach (var p in Report.ByPayment)
            ByPayment.Add(p);
    }

    /// <summary>
    /// Each date change reloads the report and both lists.
    /// </summary>
    partial void OnReportDateChanged(DateTime value) => Refresh();

    /// <summary>
    /// Builds a single-sheet xlsx of the day's closing figures and saves
    /// it through a save dialog; the chosen path is shown in Info.
    /// </summary>
    [RelayCommand]
    private void ExportExcel()
    {
        // The export needs a loaded report; the command does nothing until Refresh has set one.
        if (Report == null) return;

        var builder = new ExcelReportBuilder("GÜN SONU RAPORU", Report.Date);
        var ws = builder.AddSheet("Gün Sonu");
        // Each row has four cells in the order of the headers below. A null leaves the count/base
        // cell empty for totals that have no count.
        var rows = new List<object?[]>
        {
            new object?[] { "Özet", "Satış Toplamı", Report.SaleCount, Report.Total },
            new object?[] { "Özet", "Toplam KDV (dahil, iade düşülmüş)", null, Report.VatTotal },
        };
        foreach (var v in Report.ByVat)
            rows.Add(new object?[] { "KDV", $"%{v.Rate:N0}", v.Gross, v.Vat });
        foreach (var p in Report.ByPayment)
            rows.Add(new object?[] { "Ödeme", p.PaymentType, p.Count, p.Amount });
        // Collections, deposits and returns are cash totals only, so their count cell is left
        // null.
        rows.Add(new object?[] { "Kasa", "Veresiye Tahsilatı", null, Report.Collections });
        rows.Add(new object?[] { "Kasa", "Alınan Kaporalar", null, Report.Deposits });
        rows.Add(new object?[] { "Kasa", "İadeler", null, Report.Returns });
        builder.WriteTable(ws, 4, "GÜN SONU",
            new[] { "Bölüm", "Kalem", "Adet/Matrah", "Tutar" },
            rows, new[] { 3 });

        // The suggested file name includes the report date. When no path comes back, Info keeps
        // its earlier text.
        var path = ExcelExportHelper.SaveWithDialog(builder, $"gun-sonu-{Report.Date}.xlsx");
        if (path != null)
            Info = path;
    }

}
