/*
 * Lists waste records for the period held by the base class, totals their cost and exports them to
 * Excel. Refresh loads raw rows from AccountingReportService into _wasteRaw and projects them into
 * display rows. The constructor calls Refresh, so data shows at once. Commands on the selected row
 * open the product card or movements window. The card and the entry window trigger a Refresh when
 * they return true.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;
using CybeZa.WPF.Views.Products;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Carries ProductId so the row commands can open windows for the product.
/// </summary>
public record WasteDisplayRow(
    string Date, string ProductName, int Quantity, decimal Cost, string NoteText, int ProductId);

public partial class WasteReportViewModel : ReportPeriodViewModelBase
{
    /// <summary>
    /// The factory hands the service a new EczaDbContext each time it is called.
    /// </summary>
    private readonly AccountingReportService _svc = new(() => new EczaDbContext());
    /// <summary>
    /// Export reads this list, so it writes what the last Refresh loaded, not a fresh query.
    /// </summary>
    private List<WasteRow> _wasteRaw = [];

    public ObservableCollection<WasteDisplayRow> Waste { get; } = [];

    [ObservableProperty]
    private decimal _wasteCost;

    [ObservableProperty]
    private string _info = "";

    [ObservableProperty]
    private WasteDisplayRow? _selectedWaste;

    public WasteReportViewModel()
    {
        Refresh();
    }

    [RelayCommand]
    protected override void Refresh()
    {
        var from = FromYmd;
        var to = ToYmd;

        _wasteRaw = _svc.GetWaste(from, to);
        Waste.Clear();
        foreach (var w in _wasteRaw)
        {
            Waste.Add(new WasteDisplayRow(
                w.Date, w.ProductName, w.Quantity, w.Cost,
                string.IsNullOrWhiteSpace(w.Note) ? "—" : w.Note,
                w.ProductId));
        }

        // AwayFromZero rounds a sum of 3.005 up to 3.01, where the default banker's rounding would
        // give 3.00.
        WasteCost = decimal.Round(_wasteRaw.Sum(w => w.Cost), 2, MidpointRounding.AwayFromZero);
    }

    [RelayCommand]
    private void OpenWasteCard()
    {
        if (SelectedWaste == null) return;
        if (ProductCardWindow.Open(SelectedWaste.ProductId))
            Refresh();
    }

    [RelayCommand]
    private void ShowWasteMovements()
    {
        if (SelectedWaste == null) return;
        ProductMovementsWindow.Open(
            SelectedWaste.ProductId,
            SelectedWaste.ProductName,
            null);
    }

    [RelayCommand]
    private void OpenWasteEntry()
    {
        if (WasteEntryWindow.Open())
            Refresh();
    }

    [RelayCommand]
    private void ExportExcel()
    {
        var from = FromYmd;
        var to = ToYmd;
        var report = new ExcelReportBuilder("FİRE/ZAYİ RAPORU", $"{from} - {to}");

        var ws = report.AddSheet("Fire");
        // Only a null note becomes a dash here; the display also replaces whitespace-only notes.
        var rows = _wasteRaw.Select(r => (object[])[r.Date, r.ProductName, r.Quantity, r.Cost, r.Note ?? "—"]);
        // The total sits in the fourth of five columns, matching the money column index 3.
        var totals = (object[])["Toplam", null, null, WasteCost, null];
        report.WriteTable(ws, 4, "FİRE/ZAYİ",
            ["Tarih", "Ürün", "Adet", "Maliyet", "Neden"],
            rows, moneyColumns: [3], totalRow: totals);

        var path = ExcelExportHelper.SaveWithDialog(report, $"fire-zayi-{from}-{to}.xlsx");
        // A null path means the save dialog was cancelled, so Info keeps its old text.
        if (path != null) Info = path;
    }
}
