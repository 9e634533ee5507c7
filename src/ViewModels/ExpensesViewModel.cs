/*
 * Keeps an expense list, per-category totals and a grand total for the period held by the base
 * class. Refresh reloads all three from ExpenseService using the same date bounds. Add checks the
 * typed amount, stores the entry, resets the form and reloads. Delete needs the DeleteRecords
 * permission before it removes the selected row. CopyNote puts the selected note on the clipboard.
 * ExportExcel writes the rows and totals already loaded into two sheets, so the file matches the
 * last Refresh and no new query is made.
 */
using System.Collections.ObjectModel;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Giderler — günlük/periyodik gider takibi (yemek, fatura, kiralar vb.):
/// ekleme (tutar sayı olmalı), silme (patron onayı), dönem toplamı + kategori dökümü.
/// </summary>
public partial class ExpensesViewModel : ReportPeriodViewModelBase
{
    /// <summary>
    /// The service gets a lambda that builds a new EczaDbContext, not a single context instance.
    /// </summary>
    private readonly ExpenseService _svc = new(() => new CybeZa.WPF.Data.EczaDbContext());

    public string[] Categories { get; } =
        ["Yemek", "Fatura", "Kira", "Malzeme", "Ulaşım", "Diğer"];
    public ObservableCollection<ExpenseRow> Expenses { get; } = [];
    public ObservableCollection<CategoryTotalRow> CategoryTotals { get; } = [];

    [ObservableProperty] private ExpenseRow? _selected;
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private bool _hasExpenses = true;

    [ObservableProperty] private DateTime _editDate = DateTime.Today;
    /// <summary>
    /// Starts at "Yemek", which is Categories[0], the same value Add resets the field to.
    /// </summary>
    [ObservableProperty] private string _editCategory = "Yemek";
    /// <summary>
    /// The amount is kept as raw text so Add can parse it and show its own message when parsing
    /// fails.
    /// </summary>
    [ObservableProperty] private string _editAmount = "";
    [ObservableProperty] private string _editNote = "";

    /// <summary>
    /// Loads the data for the period the base class starts with.
    /// </summary>
    public ExpensesViewModel() { Refresh(); }

    [RelayCommand]
    protected override void Refresh()
    {
        // Both bounds are read once, so the list, the category totals and Total all use the same
        // period.
        var (from, to) = (FromYmd, ToYmd);
        Expenses.Clear();
        foreach (var e in _svc.GetForPeriod(from, to)) Expenses.Add(e);

        CategoryTotals.Clear();
        foreach (var (cat, total) in _svc.GetCategoryTotals(from, to))
            CategoryTotals.Add(new CategoryTotalRow(cat, total));

        Total = _svc.GetTotal(from, to);
        HasExpenses = Expenses.Count > 0;
    }

    [RelayCommand]
    private void Add()
    {
        // An empty field and an unparseable value get different hints. The pattern on the next
        // check binds the parsed value only when TryParse returns one.
        var amountText = EditAmount.Trim();
        if (amountText.Length == 0) { Info = "Tutar girin — örn. 85,50"; return; }
        if (PriceInput.TryParse(amountText) is not { } amount)
        {
            Info = "Tutar sayı olmalı — örn. 85,50"; return;
        }

        try
        {
            // The category is copied before the form resets, so the confirmation names the
            // category that was saved.
            var category = EditCategory;
            _svc.Add(EditDate.ToString("yyyy-MM-dd"), category, amount,
                string.IsNullOrWhiteSpace(EditNote) ? null : EditNote.Trim());
            EditCategory = Categories[0];
            EditAmount = "";
            EditNote = "";
            Info = $"✓ Gider eklendi: {category} ₺{amount:N2}";
            Refresh();
        }
        catch (InvalidOperationException ex)
        {
            // Service errors of this type are shown and the form is kept for correction. Other
            // exceptions are not caught here.
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void Delete()
    {
        // With no selected row the command does nothing.
        if (Selected is null) return;
        if (!Permissions.Ensure(Permission.DeleteRecords, "Gider silme"))
        { Info = "Patron onayı alınamadı."; return; }
        // Selected.Id is read before Refresh clears and refills the list.
        _svc.Delete(Selected.Id);
        Info = "✓ Gider silindi.";
        Refresh();
    }

    /// <summary>Seçili giderin notunu panoya kopyalar.</summary>
    [RelayCommand]
    private void CopyNote()
    {
        if (Selected is null) return;
        if (string.IsNullOrWhiteSpace(Selected.Note))
        { Info = "Bu giderde not yok."; return; }
        try { System.Windows.Clipboard.SetText(Selected.Note); }
        catch (Exception ex) { Info = "Pano hatası: " + ex.Message; }
    }

    [RelayCommand]
    private void ExportExcel()
    {
        var (from, to) = (FromYmd, ToYmd);
        var report = new ExcelReportBuilder("GİDERLER", $"{from} - {to}");

        var expensesSheet = report.AddSheet("Giderler");
        // Starts at row 4. moneyColumns is zero-based, so 2 is the Tutar column. Notes that are
        // null are written as "—".
        report.WriteTable(expensesSheet, 4, "GİDERLER",
            ["Tarih", "Kategori", "Tutar", "Not"],
            Expenses.Select(e => new object[] { e.Date, e.Category, e.Amount, e.Note ?? "—" }),
            moneyColumns: [2], totalRow: ["Toplam", null, Total, null]);

        var categorySheet = report.AddSheet("Kategori Toplamları");
        report.WriteTable(categorySheet, 4, "KATEGORİ TOPLAMLARI",
            ["Kategori", "Tutar"],
            CategoryTotals.Select(c => new object[] { c.Category, c.Total }),
            moneyColumns: [1], totalRow: ["Toplam", CategoryTotals.Sum(c => c.Total)]);

        var path = ExcelExportHelper.SaveWithDialog(report, $"giderler-{from}-{to}.xlsx");
        // Info is set only when SaveWithDialog returns a path.
        if (path is not null) Info = path;
    }
}
