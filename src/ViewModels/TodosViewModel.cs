using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

public partial class TodosViewModel : BaseViewModel
{
    /// <summary>
    /// The service receives a factory that builds a new EczaDbContext each time it is invoked.
    /// </summary>
    private readonly TodoService _svc = new(() => new CybeZa.WPF.Data.EczaDbContext());

    public ObservableCollection<TodoRow> AllTodos { get; } = new();
    public ObservableCollection<TodoRow> SelectedDayTodos { get; } = new();

    /// <summary>
    /// Starts at today; the field initializer raises no change callback, so the constructor's
    /// Refresh is what first fills the day list.
    /// </summary>
    [ObservableProperty] private DateTime? _selectedDate = DateTime.Today;
    [ObservableProperty] private bool _includeDone;
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private TodoRow? _selected;
    [ObservableProperty] private string _monthMarkersText = "";
    [ObservableProperty] private bool _isSelectedDayEmpty = true;
    [ObservableProperty] private bool _isAllTodosEmpty = true;

    // Yeni görev formu
    [ObservableProperty] private string _editTitle = "";
    [ObservableProperty] private string _editNote = "";
    [ObservableProperty] private DateTime? _editDueDate;

    public TodosViewModel()
    {
        Refresh();
        RefreshMonthMarkers(DateTime.Today);
    }

    [RelayCommand]
    private void Refresh()
    {
        AllTodos.Clear();
        // IncludeDone is passed through, so finished tasks appear only when it is set.
        foreach (var t in _svc.GetAll(IncludeDone)) AllTodos.Add(t);
        IsAllTodosEmpty = AllTodos.Count == 0;
        RefreshSelectedDay();
    }

    private void RefreshSelectedDay()
    {
        SelectedDayTodos.Clear();
        // With no date selected the day list simply stays empty.
        if (SelectedDate is { } d)
        {
            var key = d.ToString("yyyy-MM-dd");
            foreach (var t in _svc.GetForDate(key)) SelectedDayTodos.Add(t);
        }
        IsSelectedDayEmpty = SelectedDayTodos.Count == 0;
    }

    /// <summary>Belirli bir ayın (yyyy-MM) herhangi bir gününden hareketle,
    /// o ayın başı→sonu aralığı için görev işareti gün listesini yeniler.</summary>
    public void RefreshMonthMarkers(DateTime anyDayInMonth)
    {
        // Start is the first of the month and end is one day before the next month's first, so a
        // 30-day month gives days 1 to 30.
        var start = new DateTime(anyDayInMonth.Year, anyDayInMonth.Month, 1);
        var end = start.AddMonths(1).AddDays(-1);
        var days = ParseMarkerDays(_svc.GetDatesWithTasks(
            start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd")));
        MonthMarkersText = days.Count == 0 ? "Bu ay görevli gün yok" : "Bu ay görevli günler: " + string.Join(", ", days);
    }

    /// <summary>
    /// Strings that fail DateTime.TryParse are dropped and days are sorted ascending; entries for
    /// days 15 and 3 yield [3, 15], and duplicates are kept.
    /// </summary>
    internal static List<int> ParseMarkerDays(IEnumerable<string> dates)
    {
        return dates
            .Select(d => DateTime.TryParse(d, out var dt) ? (int?)dt.Day : null)
            .Where(d => d.HasValue).Select(d => d!.Value).OrderBy(d => d).ToList();
    }

    [RelayCommand]
    private void Add()
    {
        try
        {
            // On an InvalidOperationException the form fields are left filled, so the user can
            // correct them.
            _svc.Add(
                EditTitle.Trim(),
                string.IsNullOrWhiteSpace(EditNote) ? null : EditNote.Trim(),
                EditDueDate?.ToString("yyyy-MM-dd"));
            EditTitle = "";
            EditNote = "";
            EditDueDate = null;
            Info = "";
            Refresh();
            // Markers follow the selected date's month, not the month of the new task's due date.
            RefreshMonthMarkers(SelectedDate ?? DateTime.Today);
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void ToggleDone(TodoRow? row)
    {
        if (row == null) return;
        // Flips the row's current state; a null row is ignored.
        _svc.SetDone(row.Id, !row.IsDone);
        Refresh();
        RefreshMonthMarkers(SelectedDate ?? DateTime.Today);
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected == null) return;
        _svc.Delete(Selected.Id);
        Info = "✓ Görev silindi.";
        Refresh();
        RefreshMonthMarkers(SelectedDate ?? DateTime.Today);
    }

    /// <summary>Seçili görev başlığını panoya kopyalar.</summary>
    [RelayCommand]
    private void CopyTitle()
    {
        if (Selected == null) return;
        // Clipboard failures are reported in Info instead of being thrown.
        try { System.Windows.Clipboard.SetText(Selected.Title); }
        catch (Exception ex) { Info = "Pano hatası: " + ex.Message; }
    }

    /// <summary>
    /// A date change reloads only the day list, while toggling IncludeDone reloads everything.
    /// </summary>
    partial void OnSelectedDateChanged(DateTime? value) => RefreshSelectedDay();
    partial void OnIncludeDoneChanged(bool value) => Refresh();
}
