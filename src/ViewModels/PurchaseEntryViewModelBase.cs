/*
 * Shared base for purchase-entry screens: it loads suppliers, searches products, stages one
 * product with quantity and unit cost, and collects these as lines with a running total. Typing in
 * SearchText fills Results. Picking a result moves it into PendingProduct, which resets the line
 * inputs. AddLine validates those inputs, then either merges into the existing line for that
 * product or appends a new one. Changing either date reloads Recent, filtered to the subclass's
 * TargetDocType, and subclasses call ClearLines after a successful save.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Alış ekranları için ortak temel: tedarikçi seçimi, ürün arama, sepet (satırlar),
/// toplam ve seçilen döneme ait son işlemler.
/// </summary>
public abstract partial class PurchaseEntryViewModelBase : BaseViewModel
{
    /// <summary>Son işlemler listesinde gösterilecek belge tipi.</summary>
    protected abstract string TargetDocType { get; }
    /// <summary>
    /// Each service is given a factory that creates a new EczaDbContext.
    /// </summary>
    protected readonly CariService CariSvc = new(() => new Data.EczaDbContext());
    protected readonly ProductService ProductSvc = new(() => new Data.EczaDbContext());
    protected readonly PurchaseService PurchaseSvc = new(() => new Data.EczaDbContext());

    public ObservableCollection<SupplierOption> Suppliers { get; } = [];

    [ObservableProperty] private SupplierOption? _selectedSupplier;

    [ObservableProperty] private bool _isAddingSupplier;
    [ObservableProperty] private string _newSupplierName = "";
    [ObservableProperty] private string _newSupplierPhone = "";

    // ── Ürün arama → kalem ekle ──
    public ObservableCollection<ProductRow> Results { get; } = [];

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty] private ProductRow? _listPick;
    [ObservableProperty] private ProductRow? _pendingProduct;
    [ObservableProperty] private string _lineQuantityText = "";
    [ObservableProperty] private string _lineUnitCostText = "";

    public bool HasPendingProduct => PendingProduct is not null;
    public bool NoPendingProduct => PendingProduct is null;

    public ObservableCollection<PurchaseLineEntry> Lines { get; } = [];

    [ObservableProperty] private decimal _linesTotal;
    [ObservableProperty] private bool _hasLines;

    public ObservableCollection<PurchaseRow> Recent { get; } = [];

    [ObservableProperty] private bool _hasRecent;
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;

    [ObservableProperty] private string? _info;

    protected PurchaseEntryViewModelBase()
    {
        LoadSuppliers();

        // Assigning the backing fields, not the properties, skips OnFromDateChanged and
        // OnToDateChanged, so Recent loads once in the explicit call below.
        var (from, to) = Services.DateRangePresets.Hesapla(Services.DateRangePreset.Son30Gun, DateTime.Today);
        _fromDate = from;
        _toDate = to;
        RefreshRecent();
    }

    private void LoadSuppliers()
    {
        Suppliers.Clear();
        foreach (var s in CariSvc.GetSuppliers())
            Suppliers.Add(s);
    }

    protected void RefreshRecent()
    {
        // Dates go to the service as yyyy-MM-dd strings, and the DocType filter runs in memory
        // over everything returned for the period.
        var rows = PurchaseSvc.GetForPeriod(FromDate.ToString("yyyy-MM-dd"), ToDate.ToString("yyyy-MM-dd"))
            .Where(r => r.DocType == TargetDocType);
        Recent.Clear();
        foreach (var r in rows)
            Recent.Add(r);
        HasRecent = Recent.Count > 0;
    }

    partial void OnSearchTextChanged(string value)
    {
        Results.Clear();
        var q = (value ?? "").Trim();
        // Empty or whitespace-only text leaves Results cleared and skips the search.
        if (q.Length == 0) return;
        foreach (var p in ProductSvc.Search(q, 20))
            Results.Add(p);
    }

    partial void OnListPickChanged(ProductRow? value)
    {
        // Setting ListPick to null below re-enters this handler, and this check stops it there.
        if (value is null) return;
        PendingProduct = value;
        // Clearing SearchText also runs OnSearchTextChanged, which empties Results.
        SearchText = "";
        Results.Clear();
        ListPick = null; // tekrar seçilebilsin diye
    }

    partial void OnPendingProductChanged(ProductRow? value)
    {
        OnPropertyChanged(nameof(HasPendingProduct));
        OnPropertyChanged(nameof(NoPendingProduct));
        // Inputs are reset on every change, including the reset to null after AddLine, so old
        // values never carry over to another product.
        LineQuantityText = "";
        LineUnitCostText = "";
        Info = null;
    }

    [RelayCommand]
    private void ChangeProduct()
    {
        PendingProduct = null;
    }

    [RelayCommand]
    private void ToggleAddSupplier()
    {
        // Toggling also wipes both fields, so the form always reopens empty.
        IsAddingSupplier = !IsAddingSupplier;
        NewSupplierName = "";
        NewSupplierPhone = "";
    }

    [RelayCommand]
    private void CancelAddSupplier()
    {
        IsAddingSupplier = false;
        NewSupplierName = "";
        NewSupplierPhone = "";
    }

    [RelayCommand]
    private void AddSupplier()
    {
        try
        {
            // A rejected supplier arrives as InvalidOperationException and its message is shown in
            // Info. Other exception types are not caught here.
            var id = CariSvc.AddSupplier(NewSupplierName, NewSupplierPhone, null);
            // The list is reloaded so the new supplier appears, then it is selected by the
            // returned id.
            LoadSuppliers();
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == id);
            IsAddingSupplier = false;
            NewSupplierName = "";
            NewSupplierPhone = "";
            Info = null;
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void AddLine()
    {
        if (PendingProduct is null)
        {
            Info = "Önce bir ürün seçin.";
            return;
        }

        // Inputs such as "0", "-3", "2.5" or an empty box are rejected.
        if (!int.TryParse(LineQuantityText, out var qty) || qty <= 0)
        {
            Info = "Adet sıfırdan büyük bir tam sayı olmalı.";
            return;
        }

        var cost = PriceInput.TryParse(LineUnitCostText);
        if (cost is null)
        {
            Info = "Birim fiyat sayı olmalı — örn. 12,50";
            return;
        }
        if (cost.Value < 0)
        {
            Info = "Birim fiyat negatif olamaz.";
            return;
        }

        // Aynı ürün zaten listede — yeni satır açmak yerine mevcut satırı güncelle.
        var idx = Lines.ToList().FindIndex(l => l.ProductId == PendingProduct.Id);
        if (idx >= 0)
        {
            var existing = Lines[idx];
            // The record is rebuilt with `with` and assigned by index, which raises a replace
            // notification. For example, 5 at 10 plus 3 at 12 gives 8 at 12, because the newer
            // unit cost replaces the old one.
            Lines[idx] = existing with { Quantity = existing.Quantity + qty, UnitCost = cost.Value };
        }
        else
        {
            Lines.Add(new PurchaseLineEntry(PendingProduct.Id, PendingProduct.Name, qty, cost.Value));
        }

        RecalcLinesTotal();

        // Seçili ürün temizlenir — sonraki ürün için.
        PendingProduct = null;
        Info = null;
    }

    [RelayCommand]
    private void RemoveLine(PurchaseLineEntry line)
    {
        Lines.Remove(line);
        RecalcLinesTotal();
    }

    private void RecalcLinesTotal()
    {
        // The total is the sum of each line's Total, and HasLines drives visibility in the view.
        LinesTotal = Lines.Sum(l => l.Total);
        HasLines = Lines.Count > 0;
    }

    protected void ClearLines()
    {
        Lines.Clear();
        RecalcLinesTotal();
        PendingProduct = null;
        SearchText = "";
        Results.Clear();
        LineQuantityText = "";
        LineUnitCostText = "";
    }

    /// <summary>
    /// A date change reloads Recent immediately.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => RefreshRecent();
    partial void OnToDateChanged(DateTime value) => RefreshRecent();
}
