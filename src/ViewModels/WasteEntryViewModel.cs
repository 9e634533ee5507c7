/*
 * Lets the user search for a product, choose one and record a quantity of it as waste through
 * ProductService. Typing into SearchText refills Results from ProductService.Search with a limit
 * of 20, dropping service rows. Picking a row through ListPick makes it SelectedProduct and resets
 * the search. Save checks for a selection and a whole-number quantity, then registers the waste
 * and raises RequestClose with true. Cancel raises RequestClose with false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

public partial class WasteEntryViewModel : ObservableObject
{
    private readonly ProductService _svc;

    public WasteEntryViewModel(ProductService svc)
    {
        _svc = svc;
    }

    public bool HasSelection => SelectedProduct != null;

    public bool NoSelection => SelectedProduct == null;

    public event Action<bool>? RequestClose;

    public ObservableCollection<ProductRow> Results { get; } = new();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private ProductRow? _selectedProduct;

    [ObservableProperty]
    private ProductRow? _listPick;

    [ObservableProperty]
    private string _quantityText = "";

    [ObservableProperty]
    private string _note = "";

    [ObservableProperty]
    private string? _info;

    [RelayCommand]
    private void ChangeProduct() => SelectedProduct = null;

    [RelayCommand]
    private void Save()
    {
        if (SelectedProduct == null) { Info = "Önce bir ürün seçin."; return; }
        // Only empty or non-numeric text is rejected here; any parsed int, including zero or a
        // negative number, goes to RegisterWaste.
        if (!int.TryParse(QuantityText, out var qty)) { Info = "Adet sayı olmalı."; return; }
        try
        {
            _svc.RegisterWaste(SelectedProduct.Id, qty, Note.Trim());
            RequestClose?.Invoke(true);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught; its message is shown and the window stays
            // open so the input can be corrected.
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    partial void OnSearchTextChanged(string value)
    {
        Results.Clear();
        var q = (value ?? "").Trim();
        // A blank or whitespace-only search leaves Results empty.
        if (q.Length == 0) return;
        foreach (var r in _svc.Search(q, 20).Where(r => !r.IsService))
            Results.Add(r);
    }

    partial void OnSelectedProductChanged(ProductRow? value)
    {
        // Both flags are computed from SelectedProduct, so they must be announced by hand when it
        // changes.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(NoSelection));
        // Clears any message left by an earlier failed save.
        Info = null;
    }

    partial void OnListPickChanged(ProductRow? value)
    {
        if (value == null) return;
        SelectedProduct = value;
        SearchText = "";
        Results.Clear();
        // Setting ListPick back to null lets the same row be picked again; the nested call returns
        // at the null check.
        ListPick = null;
    }
}
