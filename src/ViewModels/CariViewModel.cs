/*
 * Loads supplier rows from CariService into a cached full list and copies a text-filtered subset
 * into Rows for display. Changing ShowInactive queries the service again, while changing
 * SearchText only refilters the cached list. New, Edit and ToggleActive reload from the service
 * after a change, so Rows reflects what was saved. ItemCount and IsEmpty are read from the default
 * collection view, so filters applied in that view are counted too.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Tedarikçi (cari) kartları listesi view-model'i: arama (ad/vergi no/telefon/e-posta), pasifleri gösterme,
/// ekle/düzenle (<see cref="Views.Purchasing.SupplierCardWindow"/>), aktifleştir/pasifleştir, panoya kopyalama
/// ve Mal Kabul sekmesine geçiş.
/// </summary>
public partial class CariViewModel : BaseViewModel
{
    /// <summary>
    /// The service is given a factory that creates a new EczaDbContext, not a single context
    /// instance.
    /// </summary>
    private readonly CariService _svc = new(() => new EczaDbContext());

    /// <summary>
    /// Holds the last service result; ApplyFilter reads from it without querying again.
    /// </summary>
    private List<CariRow> _all = [];

    /// <summary>Gösterilen tedarikçiler (filtrelenmiş).</summary>
    public ObservableCollection<CariRow> Rows { get; } = [];

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private int _itemCount;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _showInactive;
    [ObservableProperty] private CariRow? _selected;

    public CariViewModel()
    {
        Load();
    }

    private void Load()
    {
        // The current ShowInactive value goes into the query, which is why toggling it calls Load
        // rather than ApplyFilter.
        _all = _svc.GetAll(ShowInactive);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var q = (SearchText ?? "").Trim();
        // For example, a search of "  0532 " is trimmed to "0532" and keeps a row whose Phone
        // contains it. Null tax numbers, phones and emails count as no match through ?? false. An
        // empty query keeps every cached row.
        var f = q.Length == 0
            ? _all
            : _all.Where(r => r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || (r.TaxNumber?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                              || (r.Phone?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                              || (r.Email?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        // Rows is get-only, so it is cleared and refilled in place for the bound view to see the
        // change.
        Rows.Clear();
        foreach (var c in f) Rows.Add(c);
        RecomputeVisibleAggregates();
    }

    /// <summary>Görünür satırlardan sayacı/boş türetir (kolon-filtre sonrası da doğru kalır → sessiz 0 yok).</summary>
    private void RecomputeVisibleAggregates()
    {
        // Enumerating the default view yields only the items its current filter lets through, so
        // ItemCount can be lower than Rows.Count.
        var view = CollectionViewSource.GetDefaultView(Rows).Cast<CariRow>().ToList();
        ItemCount = view.Count;
        IsEmpty = view.Count == 0;
    }

    /// <summary>Kolon sağ-tık filtresi değişti; sayacı/boş durumunu görünür listeye göre güncelle.</summary>
    [RelayCommand]
    private void ColumnFilterChanged(bool hasAny) => RecomputeVisibleAggregates();

    /// <summary>Seçili tedarikçinin durumuna göre aktif/pasif düğme etiketi (<see cref="Selected"/> değişince yayınlanır).</summary>
    public string ToggleActiveLabel =>
        Selected is null || Selected.IsActive ? "Pasifleştir" : "Aktifleştir";

    [RelayCommand]
    private void New()
    {
        if (Views.Purchasing.SupplierCardWindow.Open(null)) Load();
    }

    [RelayCommand]
    private void Edit()
    {
        if (Selected is null) return;
        // The list is reloaded only when the card window reports a save by returning true.
        if (Views.Purchasing.SupplierCardWindow.Open(Selected.Id)) Load();
    }

    [RelayCommand]
    private void ToggleActive()
    {
        if (Selected is null) return;
        var makeActive = !Selected.IsActive;
        var label = makeActive ? "Tedarikçi aktifleştirme" : "Tedarikçi pasifleştirme";
        // If the DeleteRecords permission check fails, nothing is written and the list is not
        // reloaded.
        if (!Permissions.Ensure(Permission.DeleteRecords, label)) return;
        _svc.SetSupplierActive(Selected.Id, makeActive);
        Load();
    }

    /// <summary>Tedarikçi seçiliyken Mal Kabul sekmesini açar.</summary>
    [RelayCommand]
    private void GoToGoodsReceipt()
    {
        if (Selected is null) return;
        ShellNav.OpenTab?.Invoke("goodsreceipt", "Mal Kabul");
    }

    /// <summary>Seçili tedarikçinin adını panoya kopyalar.</summary>
    [RelayCommand]
    private void CopyName()
    {
        if (Selected is null) return;
        // Clipboard access can throw; the exception message is shown through ErrorMessage instead.
        try { Clipboard.SetText(Selected.Name); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    [RelayCommand]
    private void CopyPhone()
    {
        if (Selected is null) return;
        if (string.IsNullOrWhiteSpace(Selected.Phone))
        {
            ErrorMessage = "Bu tedarikçinin telefonu yok.";
            return;
        }
        try { Clipboard.SetText(Selected.Phone); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnShowInactiveChanged(bool value) => Load();
    /// <summary>
    /// ToggleActiveLabel is computed from Selected, so it must be announced by hand whenever
    /// Selected changes.
    /// </summary>
    partial void OnSelectedChanged(CariRow? value) => OnPropertyChanged(nameof(ToggleActiveLabel));
}
