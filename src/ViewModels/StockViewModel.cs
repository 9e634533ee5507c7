using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Views.Products;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Stok raporu — üstte tek satır arama (ad/barkod/kategori), altında ince bir toplam-şerit
/// (kaç ürün · kritik · değer). Liste arka planda yüklenir; filtre (arama / kritik) istemci tarafında.
/// </summary>
public partial class StockViewModel : BaseViewModel
{
    private readonly StockService _svc = new(() => new CybeZa.WPF.Data.EczaDbContext());
    private readonly ProductService _products = new(() => new CybeZa.WPF.Data.EczaDbContext());

    /// <summary>Arka planda yüklenen ham stok listesi — filtre buna uygulanır.</summary>
    private List<StockRow> _all = new();

    public ObservableCollection<StockRow> Rows { get; } = new();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool   _onlyLow;
    [ObservableProperty] private string _info = "";

    // Ekranın altındaki ince toplam-şeridi.
    [ObservableProperty] private int     _itemCount;
    [ObservableProperty] private int     _lowCount;
    [ObservableProperty] private decimal _totalValue;
    [ObservableProperty] private StockRow? _selected;

    /// <summary>Arka plan yüklemesinin Task'ı; hatalar LoadInBackgroundAsync içinde yakalanır.</summary>
    internal Task? InitialLoadTask;

    /// <summary>Yükleme senkron olarak çalıştırılmış mı (Load'da).</summary>
    private bool _syncLoadRan;

    public StockViewModel()
    {
        BeginInitialLoad();
    }

    /// <summary>Arka planda stok listesini yükler, hazır olunca UI'a uygular.</summary>
    private void BeginInitialLoad()
    {
        // Only the first call starts a load; later calls keep the existing task.
        if (InitialLoadTask != null) return;
        IsLoading = true;
        InitialLoadTask = LoadInBackgroundAsync();
    }

    private async Task LoadInBackgroundAsync()
    {
        try
        {
            // GetAll runs on the thread pool. The continuation after await resumes on the caller's
            // context, which is where _all and Rows are then updated.
            var rows = await Task.Run(() => _svc.GetAll());
            // Yarış: arka plan yüklemesi dönmeden senkron yol (Load) çoktan çalıştıysa, daha yeni
            // listeyi üzerine yazma.
            if (!_syncLoadRan)
            {
                _all = rows;
                ApplyFilter();
            }
        }
        catch (Exception ex)
        {
            Services.Diagnostics.CrashReporter.LogNote($"Stok listesi arka plan yüklemesi başarısız: {ex.Message}");
            Info = "⚠ Stok listesi yüklenemedi — sekmeyi kapatıp yeniden açın.";
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Senkron tam yenileme — ürün kartı/fire/POS/favori değişikliği sonrası çağrılır.
    /// Arka plan yüklemesinin bunu ezmemesi için _syncLoadRan'ı set eder.
    /// </summary>
    private void Load()
    {
        // Set before querying, so a background load that finishes later drops its older result
        // instead of overwriting this one.
        _syncLoadRan = true;
        _all = _svc.GetAll();
        ApplyFilter();
    }

    /// <summary>İstemci tarafı filtre + özet — ağır sorgu yok, anında.</summary>
    private void ApplyFilter()
    {
        // A null search text counts as empty, and a whitespace-only query shows every row.
        var q = (SearchText ?? "").Trim();
        Rows.Clear();
        // Any status other than "Normal" counts as low, the same rule LowCount uses.
        foreach (var r in _all.Where(r =>
            (!OnlyLow || r.Status != "Normal") &&
            (q.Length == 0 ||
             r.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             (r.Barcode?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
             (r.Category?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))))
            Rows.Add(r);
        RecomputeVisibleAggregates();
    }

    /// <summary>Özet/toplam, DataGrid'in aktif kolon filtresine uyan görünür satırlar üzerinden hesaplanır.</summary>
    private void RecomputeVisibleAggregates()
    {
        // The default view applies the DataGrid's column filter, so the totals cover only the rows
        // the user sees rather than all of Rows.
        var visible = System.Windows.Data.CollectionViewSource.GetDefaultView(Rows).Cast<StockRow>().ToList();
        ItemCount  = visible.Count;
        LowCount   = visible.Count(r => r.Status != "Normal");
        TotalValue = visible.Sum(r => r.Value);
    }

    /// <summary>DataGrid'in kolon filtresi değiştiğinde özeti yeniden hesaplar.</summary>
    [RelayCommand]
    private void ColumnFilterChanged(bool hasAny) => RecomputeVisibleAggregates();

    [RelayCommand]
    private void CopyBarcode()
    {
        if (Selected is null) return;
        // A whitespace-only barcode is treated as no barcode.
        if (string.IsNullOrWhiteSpace(Selected.Barcode))
        {
            Info = "Bu ürünün barkodu yok.";
            return;
        }
        try { Clipboard.SetText(Selected.Barcode); }
        catch (Exception ex) { Info = "✗ " + ex.Message; }
    }

    [RelayCommand]
    private void CopyName()
    {
        if (Selected is null) return;
        try { Clipboard.SetText(Selected.Name); }
        catch (Exception ex) { Info = "✗ " + ex.Message; }
    }

    [RelayCommand]
    private void ShowMovements()
    {
        if (Selected is null) return;
        ProductMovementsWindow.Open(Selected.Id, Selected.Name, Selected.Barcode);
    }

    [RelayCommand]
    private void OpenProductCard()
    {
        if (Selected is null) return;
        // The list is reloaded only when the card window reports true.
        if (ProductCardWindow.Open(Selected.Id))
            Load();
    }

    [RelayCommand]
    private void Waste()
    {
        if (Selected is null) return;
        if (WasteWindow.Open(Selected.Id, Selected.Name, Selected.Quantity))
            Load();
    }

    [RelayCommand]
    private void PrintLabel()
    {
        if (Selected is null) return;
        // The pending id is set before the tab opens, so the labels tab can read it.
        Services.ShellNav.PendingLabelProductId = Selected.Id;
        Services.ShellNav.OpenTab?.Invoke("labels", "Etiket Bas");
    }

    public string PosVisibleToggleHeader =>
        Selected?.PosVisible == true ? "POS Panelinden Gizle" : "POS Panelinde Göster";

    public string FavoriteToggleHeader =>
        Selected?.IsFavorite == true ? "★ Favorilerden Çıkar" : "☆ Favorilere Ekle";

    [RelayCommand]
    private void TogglePosVisible()
    {
        if (Selected is null) return;
        // Writes the opposite of the selected row's current flag, then reloads the list so the row
        // reflects the stored value.
        _products.SetPosVisible(Selected.Id, !Selected.PosVisible);
        Load();
    }

    [RelayCommand]
    private void ToggleFavorite()
    {
        if (Selected is null) return;
        _products.SetFavorite(Selected.Id, !Selected.IsFavorite);
        Load();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnOnlyLowChanged(bool value) => ApplyFilter();

    /// <summary>
    /// Both headers are derived from Selected, so bindings must be told when it changes.
    /// </summary>
    partial void OnSelectedChanged(StockRow? value)
    {
        OnPropertyChanged(nameof(PosVisibleToggleHeader));
        OnPropertyChanged(nameof(FavoriteToggleHeader));
    }
}
