/*
 * Fills Groups with low-stock products grouped by supplier, both on construction and through the
 * Load command. It also lets the user push a whole group into the needs list. Each service gets a
 * factory that creates a new EczaDbContext.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Inventory;

namespace CybeZa.WPF.ViewModels;

/// <summary>Düşük stoklu ürünleri ait oldukları tedarikçi bazında gruplar;
/// <see cref="AddGroupToNeedsCommand"/> bir grubun ürünlerini ihtiyaç listesine ekler.</summary>
public partial class LowStockSupplierReportViewModel : BaseViewModel
{
    private readonly LowStockReportService _report = new(() => new EczaDbContext());
    private readonly NeedsListService _needs = new(() => new EczaDbContext());

    public ObservableCollection<SupplierLowStockGroup> Groups { get; } = new();

    [ObservableProperty] private string _info = "";

    public LowStockSupplierReportViewModel() => Load();

    [RelayCommand]
    private void Load()
    {
        Groups.Clear();
        foreach (var g in _report.GetGroupedBySupplier())
            Groups.Add(g);
        // An empty report is explained in Info rather than shown as a blank list.
        Info = Groups.Count == 0 ? "Şu an düşük stoklu ürün yok." : "";
    }

    [RelayCommand]
    private void AddGroupToNeeds(SupplierLowStockGroup group)
    {
        int added = 0;
        foreach (var item in group.Items)
        {
            var note = $"Tedarikçi: {group.SupplierName} · Önerilen: {item.SuggestedOrderQty} adet · Stok: {item.Quantity} / Min: {item.MinStock}";
            // Only items newly added are counted, so an empty group or an already-listed group
            // reports that every product is already there; the note records supplier, suggested
            // quantity, stock and minimum.
            if (_needs.AddIfNotOpen(item.Name, note, item.ProductId)) added++;
        }
        Info = added == 0
            ? $"{group.SupplierName}: tüm ürünler zaten ihtiyaç listesinde."
            : $"✓ {group.SupplierName}: {added} ürün ihtiyaç listesine eklendi.";
    }
}
