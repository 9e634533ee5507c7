/*
 * Keeps an observable list of needs in step with NeedsListService by reloading the whole list
 * after every change. Each command calls the service and then Refresh, which clears Needs, refills
 * it from GetAll filtered by IncludeDone, and recomputes IsEmpty. Row commands read Selected,
 * except ToggleDone, which takes its row as a parameter. Info carries status and error text back
 * to the view.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

public partial class NeedsViewModel : BaseViewModel
{
    private readonly NeedsListService _svc = new(() => new Data.EczaDbContext());

    public ObservableCollection<NeedRow> Needs { get; } = new();

    [ObservableProperty] private bool _includeDone;
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private NeedRow? _selected;
    [ObservableProperty] private bool _isEmpty;

    [ObservableProperty] private string _editTitle = "";
    [ObservableProperty] private string _editNote = "";

    /// <summary>
    /// Loads the list at construction, so the view opens already populated.
    /// </summary>
    public NeedsViewModel() => Refresh();

    /// <summary>
    /// Reloads when the filter flips, so completed rows appear or disappear at once.
    /// </summary>
    partial void OnIncludeDoneChanged(bool value) => Refresh();

    [RelayCommand]
    private void Refresh()
    {
        Needs.Clear();
        foreach (var r in _svc.GetAll(IncludeDone)) Needs.Add(r);
        IsEmpty = Needs.Count == 0;
    }

    [RelayCommand]
    private void Add()
    {
        try
        {
            // A note that is empty or only whitespace is passed as null. Only
            // InvalidOperationException is caught and shown in Info; other exceptions propagate.
            _svc.Add(EditTitle.Trim(),
                string.IsNullOrWhiteSpace(EditNote) ? null : EditNote.Trim());
            EditTitle = ""; EditNote = "";
            Info = "✓ Eklendi";
            Refresh();
        }
        catch (InvalidOperationException ex) { Info = ex.Message; }
    }

    [RelayCommand]
    private void AddLowStock()
    {
        int n = _svc.AddLowStockProducts();
        Info = $"{n} ürün eklendi";
        Refresh();
    }

    [RelayCommand]
    private void ToggleDone(NeedRow? row)
    {
        if (row is null) return;
        // Sends the inverse of the row's current flag, so each call flips it.
        _svc.SetDone(row.Id, !row.IsDone);
        Refresh();
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is null) return;
        _svc.Delete(Selected.Id);
        Info = "✓ Kayıt silindi.";
        Refresh();
    }

    [RelayCommand]
    private void OpenProductCard()
    {
        if (Selected is null) return;
        if (!Selected.ProductId.HasValue)
        {
            Info = "Bu kayıt bir ürüne bağlı değil.";
            return;
        }
        // The list reloads only when Open returns true.
        if (Views.Products.ProductCardWindow.Open(Selected.ProductId))
            Refresh();
    }

    [RelayCommand]
    private void CopyTitle()
    {
        if (Selected is null) return;
        try { System.Windows.Clipboard.SetText(Selected.Title); }
        catch (Exception ex) { Info = "Pano hatası: " + ex.Message; }
    }
}
