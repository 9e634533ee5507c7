/*
 * Lets the user build a list of products, by search, category or supplier, preview new retail
 * prices and write them back in one batch. Scope and selection changes fill Rows through
 * LoadForScope and SetRows, while mode, parameter and rounding changes rerun RecalculateAll over
 * every row. Each row reports its own price and error changes back so the summary line stays
 * current. Apply sends only valid rows, after a confirmation dialog and a permission check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

public partial class BulkPriceUpdateViewModel : BaseViewModel
{
    /// <summary>
    /// Each service receives a factory rather than a context, so it creates its own EczaDbContext
    /// when it needs one.
    /// </summary>
    private readonly BulkPriceService _bulkSvc = new(() => new Data.EczaDbContext());
    private readonly ProductService _products = new(() => new Data.EczaDbContext());
    private readonly CariService _cari = new(() => new Data.EczaDbContext());

    public ObservableCollection<BulkPriceRow> Rows { get; } = new();
    public ObservableCollection<string> Categories { get; } = new();
    public ObservableCollection<SupplierOption> Companies { get; } = new();
    public ObservableCollection<ProductRow> SearchResults { get; } = new();

    [ObservableProperty] private string _scope = "search";          // search | category | company
    [ObservableProperty] private string? _selectedCategory;
    [ObservableProperty] private SupplierOption? _selectedCompany;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _mode = "percent";           // percent | amount | manual
    [ObservableProperty] private string _parameterText = "";
    [ObservableProperty] private string _rounding = "none";          // none | lira | charm90
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private string _summaryText = "";
    [ObservableProperty] private string? _companyEmptyText;

    /// <summary>
    /// Fills the pick lists once; UpdateSummary leaves the summary empty because no rows are loaded
    /// yet.
    /// </summary>
    public BulkPriceUpdateViewModel()
    {
        foreach (var c in _products.GetCategories()) Categories.Add(c);
        foreach (var s in _cari.GetSuppliers()) Companies.Add(s);
        UpdateSummary();
    }

    /// <summary>
    /// These flags are computed from Mode without notifications of their own, so OnModeChanged
    /// raises them by hand.
    /// </summary>
    public bool IsRoundingEnabled => Mode != "manual";
    public bool IsManualMode => Mode == "manual";
    public bool IsComputedPreviewVisible => Mode != "manual";

    partial void OnScopeChanged(string value)
    {
        // Rows are cleared first, so a scope with no category or supplier selected yet shows an
        // empty list; the search scope loads nothing here and rows come from AddSearchResult.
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
        // Blank or whitespace text only clears the results; otherwise at most 20 matches are
        // shown.
        var q = (value ?? "").Trim();
        if (q.Length == 0) return;
        foreach (var p in _products.Search(q, 20))
            SearchResults.Add(p);
    }

    partial void OnModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsRoundingEnabled));
        OnPropertyChanged(nameof(IsManualMode));
        OnPropertyChanged(nameof(IsComputedPreviewVisible));
        Info = "";
        // Switching mode recomputes every row, for example turning a computed preview into one
        // that parses each row's own typed price.
        RecalculateAll();
    }

    partial void OnParameterTextChanged(string value)
    {
        Info = "";
        RecalculateAll();
    }

    partial void OnRoundingChanged(string value)
    {
        Info = "";
        RecalculateAll();
    }

    private void LoadForScope()
    {
        if (Scope == "category")
        {
            if (string.IsNullOrWhiteSpace(SelectedCategory)) return;
            SetRows(_bulkSvc.GetByCategory(SelectedCategory));
            return;
        }
        if (Scope == "company")
        {
            // Without a selected supplier the current rows are kept unchanged.
            if (SelectedCompany is not { } company) return;
            var list = _bulkSvc.GetByCompany(company.Id);
            // The notice is shown only when the supplier returns no products and is cleared
            // otherwise.
            CompanyEmptyText = list.Count == 0
                ? "Bu tedarikçiye bağlı ürün yok — ürünlere tedarikçi ataması yapılmamış olabilir."
                : null;
            SetRows(list);
        }
    }

    [RelayCommand]
    private void LoadAllActive() => SetRows(_bulkSvc.GetAllActive());

    private void SetRows(List<BulkPriceCandidate> candidates)
    {
        Rows.Clear();
        foreach (var c in candidates)
            AddRow(c);
        RecalculateAll();
    }

    private void AddRow(BulkPriceCandidate c)
    {
        var row = new BulkPriceRow
        {
            ProductId = c.ProductId,
            Name = c.Name,
            Barcode = c.Barcode,
            Category = c.Category,
            OldPrice = c.RetailPrice,
        };
        // In manual mode, editing a row's price text recomputes just that row; a change to
        // NewPrice or ErrorText refreshes the counts.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BulkPriceRow.NewPriceText) && IsManualMode)
                RecalculateRow(row, param: null);
            if (e.PropertyName is nameof(BulkPriceRow.NewPrice) or nameof(BulkPriceRow.ErrorText))
                UpdateSummary();
        };
        Rows.Add(row);
    }

    [RelayCommand]
    private void AddSearchResult(ProductRow? row)
    {
        if (row is null) return;
        // A product already in the list, matched by id, is skipped so it cannot be priced twice.
        if (Rows.Any(r => r.ProductId == row.Id)) return; // aynı listede tekrar yok
        AddRow(new BulkPriceCandidate(row.Id, row.Name, row.Barcode, row.Category, row.Price));
        // Recomputing gives the new row a price from the current mode, parameter and rounding.
        RecalculateAll();
    }

    [RelayCommand]
    private void RemoveRow(BulkPriceRow? row)
    {
        Rows.Remove(row!);
        UpdateSummary();
    }

    /// <summary>
    /// Any unrecognised mode string is treated as percent, and any unrecognised rounding string
    /// below as no rounding.
    /// </summary>
    private PriceChangeMode ModeEnum => Mode switch
    {
        "amount" => PriceChangeMode.Amount,
        "manual" => PriceChangeMode.Manual,
        _ => PriceChangeMode.Percent,
    };

    private RoundingMode RoundingEnum => Rounding switch
    {
        "lira" => RoundingMode.ToLira,
        "charm90" => RoundingMode.To90,
        _ => RoundingMode.None,
    };

    private void RecalculateRow(BulkPriceRow row, decimal? param = null)
    {
        BulkPriceResult result;
        // Manual mode ignores the shared parameter and passes 0 in its place, using the price
        // typed in the row instead.
        if (ModeEnum == PriceChangeMode.Manual)
        {
            var manual = PriceInput.TryParse(row.NewPriceText);
            result = BulkPriceCalc.Compute(row.OldPrice, PriceChangeMode.Manual, 0m, RoundingEnum, manual);
        }
        else
        {
            // An empty or unparseable shared parameter marks every computed row with an error
            // instead of a price.
            if (param is null)
            {
                result = new BulkPriceResult(null, "Parametre girin.");
            }
            else
            {
                result = BulkPriceCalc.Compute(row.OldPrice, ModeEnum, param.Value, RoundingEnum);
            }
        }
        row.NewPrice = result.NewPrice;
        row.ErrorText = result.Error;
    }

    private void RecalculateAll()
    {
        // The parameter text is parsed once and the same value is applied to all rows.
        var param = PriceInput.TryParse(ParameterText);
        foreach (var row in Rows)
            RecalculateRow(row, param);
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        var count = Rows.Count;
        if (count == 0)
        {
            SummaryText = "";
            return;
        }
        var valid = Rows.Count(r => r.IsValid);
        // For example, 5 rows with 3 valid produce "5 ürün · 3 güncellenecek · 2 hatalı".
        SummaryText = $"{count} ürün · {valid} güncellenecek · {count - valid} hatalı";
    }

    [RelayCommand]
    private void Apply()
    {
        // The snapshot of valid rows is taken before the dialog, so the confirmed count matches
        // what is sent.
        var valid = Rows.Where(r => r.IsValid).ToList();
        if (valid.Count == 0)
        {
            Info = "Uygulanacak geçerli satır yok.";
            return;
        }
        var confirm = MessageBox.Show(
            $"{valid.Count} ürünün satış fiyatı güncellenecek. Devam edilsin mi?",
            "Toplu Fiyat Güncelle",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // Permission is checked only after the user confirms; a refusal leaves the rows in place.
        if (!Permissions.Ensure(Permission.PriceOverride, "Toplu Fiyat Güncelleme"))
        {
            Info = "Patron onayı alınamadı.";
            return;
        }

        // The null-forgiving access depends on every row kept by IsValid having a NewPrice.
        var lines = valid.Select(r => new BulkPriceApplyLine(r.ProductId, r.NewPrice!.Value)).ToList();
        try
        {
            var updated = _bulkSvc.Apply(lines);
            // Rows are cleared only on success; after an exception they stay so the user can
            // retry.
            Rows.Clear();
            UpdateSummary();
            Info = $"✓ {updated} ürünün satış fiyatı güncellendi.";
        }
        catch (Exception ex)
        {
            Info = "Güncelleme sırasında hata oluştu: " + ex.Message;
        }
    }
}
