/*
 * Gathers a set of products and writes one field value to all of them at once. Rows come from the
 * scope: choosing a category or supplier reloads the list through the bulk service, while the
 * search scope starts empty and rows are added one at a time from live search results. Field
 * decides what is written: either a trimmed category text or a boolean for POS visibility or
 * favorite. Apply checks the list and the input, asks for confirmation, requires a permission or a
 * PIN window approval, calls the matching bulk setter with the collected product ids, then empties
 * the list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Views.Users;

namespace CybeZa.WPF.ViewModels;

public partial class BulkFieldEditViewModel : BaseViewModel
{
    /// <summary>
    /// Each service gets a factory that builds a new EczaDbContext, not a shared context instance.
    /// </summary>
    private readonly BulkPriceService _bulkSvc = new(() => new Data.EczaDbContext());
    private readonly ProductService  _products = new(() => new Data.EczaDbContext());
    private readonly CariService     _cari     = new(() => new Data.EczaDbContext());

    public ObservableCollection<BulkPriceCandidate> Rows { get; } = [];
    public ObservableCollection<string>              Categories { get; } = [];
    public ObservableCollection<SupplierOption>      Companies  { get; } = [];
    public ObservableCollection<ProductRow>          SearchResults { get; } = [];

    /// <summary>
    /// Only "category" and "company" load rows; "search" and any other value leave Rows empty after
    /// a scope change.
    /// </summary>
    [ObservableProperty] private string _scope = "search";
    [ObservableProperty] private string? _selectedCategory;
    [ObservableProperty] private SupplierOption? _selectedCompany;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string? _companyEmptyText;
    /// <summary>
    /// Apply acts on "category", "posVisible" and "favorite"; any other value still shows the
    /// confirmation but writes nothing.
    /// </summary>
    [ObservableProperty] private string _field = "category";
    [ObservableProperty] private string _newCategoryValue = "";
    [ObservableProperty] private bool _newBoolValue = true;
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private string _summaryText = "";

    public BulkFieldEditViewModel()
    {
        foreach (var c in _products.GetCategories()) Categories.Add(c);
        foreach (var s in _cari.GetSuppliers()) Companies.Add(s);
        UpdateSummary();
    }

    public bool IsCategoryField => Field == "category";

    public bool IsBoolField => !IsCategoryField;

    public string BoolFieldLabel => Field switch
    {
        "posVisible" => "POS Panelinde Göster",
        "favorite"   => "Favori",
        _ => ""
    };

    private void LoadForScope()
    {
        switch (Scope)
        {
            // The when guards skip loading until a selection exists, so switching to the category
            // or company scope alone leaves the list empty.
            case "category" when !string.IsNullOrWhiteSpace(SelectedCategory):
                SetRows(_bulkSvc.GetByCategory(SelectedCategory));
                break;
            case "company" when SelectedCompany is not null:
                var results = _bulkSvc.GetByCompany(SelectedCompany.Id);
                // The empty-supplier hint is set only here, and a non-empty result clears it
                // again.
                CompanyEmptyText = results.Count == 0
                    ? "Bu tedarikçiye bağlı ürün yok — ürünlere tedarikçi ataması yapılmamış olabilir."
                    : null;
                SetRows(results);
                break;
        }
    }

    [RelayCommand]
    private void LoadAllActive() => SetRows(_bulkSvc.GetAllActive());

    private void SetRows(List<BulkPriceCandidate> candidates)
    {
        Rows.Clear();
        foreach (var b in candidates) Rows.Add(b);
        UpdateSummary();
    }

    [RelayCommand]
    private void AddSearchResult(ProductRow? row)
    {
        if (row is null) return;
        // A product already in the list, matched by ProductId, is ignored.
        if (Rows.Any(r => r.ProductId == row.Id)) return;
        Rows.Add(new BulkPriceCandidate(row.Id, row.Name, row.Barcode, row.Category, row.Price));
        UpdateSummary();
    }

    [RelayCommand]
    private void RemoveRow(BulkPriceCandidate? row)
    {
        Rows.Remove(row!);
        UpdateSummary();
    }

    private void UpdateSummary()
        => SummaryText = Rows.Count == 0 ? "" : $"{Rows.Count} ürün seçili";

    [RelayCommand]
    private void Apply()
    {
        if (Rows.Count == 0) { Info = "Uygulanacak ürün yok."; return; }

        if (IsCategoryField && string.IsNullOrWhiteSpace(NewCategoryValue))
        { Info = "Kategori boş olamaz."; return; }

        var fieldLabel = Field switch
        {
            "category"   => "kategori",
            "posVisible" => "POS görünürlüğü",
            "favorite"   => "favori",
            _ => "alan"
        };

        // The confirmation comes before the permission check, so declining it never opens the PIN
        // window.
        if (MessageBox.Show(
            $"{Rows.Count} ürünün {fieldLabel} bilgisi güncellenecek. Devam edilsin mi?",
            "Toplu Alan Düzenle",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // A user without the bulk-edit permission can continue only when the PIN window confirms.
        if (!Session.HasPermission("eylem.toplu_urun_duzenle")
            && !PatronPinWindow.Confirm("Toplu Alan Düzenleme"))
        { Info = "Patron onayı alınamadı."; return; }

        // The ids are copied before the write, so the count in the result message stays right
        // after Rows is cleared.
        var ids = Rows.Select(r => r.ProductId).ToList();
        switch (Field)
        {
            case "category":
                _products.BulkSetCategory(ids, NewCategoryValue.Trim());
                break;
            case "posVisible":
                _products.BulkSetPosVisible(ids, NewBoolValue);
                break;
            case "favorite":
                _products.BulkSetFavorite(ids, NewBoolValue);
                break;
        }

        Info = $"✓ {ids.Count} ürünün {fieldLabel} bilgisi güncellendi.";
        Rows.Clear();
        UpdateSummary();
    }

    partial void OnScopeChanged(string value)
    {
        // Clearing first drops rows gathered under the previous scope even when the new scope
        // loads nothing.
        Rows.Clear();
        CompanyEmptyText = null;
        Info = "";
        UpdateSummary();
        LoadForScope();
    }

    partial void OnSelectedCategoryChanged(string? value) => LoadForScope();

    partial void OnSelectedCompanyChanged(SupplierOption? value) => LoadForScope();

    partial void OnSearchTextChanged(string value)
    {
        SearchResults.Clear();
        // Empty or whitespace-only text just clears the results; otherwise the trimmed text and 20
        // are passed to Search.
        var q = (value ?? "").Trim();
        if (q.Length == 0) return;
        foreach (var r in _products.Search(q, 20))
            SearchResults.Add(r);
    }

    partial void OnFieldChanged(string value)
    {
        // These computed properties depend on Field, so their bindings are notified by hand.
        OnPropertyChanged(nameof(IsCategoryField));
        OnPropertyChanged(nameof(IsBoolField));
        OnPropertyChanged(nameof(BoolFieldLabel));
        Info = "";
    }
}
