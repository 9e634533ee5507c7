/*
 * Loads saved list summaries from the service, shows those matching the search text in Lists, and
 * fills Items with the entries of the selected list. Refresh reloads the full set and reapplies
 * the filter, so typing only refilters data already in memory, while changing the selection
 * queries the service again for that list's items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Bundles a product catalog with two lists of category names.
/// </summary>
public sealed record PosCatalogSnapshot(
    List<ProductRow> Catalog,
    List<string> Categories,
    List<string> PosCategories);

/// <summary>
/// "Listeler" sekmesi — kaydedilmiş okul/sınıf listeleri.
/// </summary>
public partial class SchoolListsViewModel : BaseViewModel
{
    private readonly SchoolListService _svc = new(static () => new CybeZa.WPF.Data.EczaDbContext());
    private List<SchoolListSummary> _all = new();

    public ObservableCollection<SchoolListSummary> Lists { get; } = new();
    public ObservableCollection<SchoolListItemRow> Items { get; } = new();

    [ObservableProperty] private SchoolListSummary? selected;
    [ObservableProperty] private string _searchText = "";

    public SchoolListsViewModel() => Refresh();

    [RelayCommand]
    private void Refresh()
    {
        _all = _svc.GetAll();
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // A null or blank search becomes empty, which matches every list.
        var q = (SearchText ?? "").Trim();
        var filtered = _all.Where(l =>
            Contains(l.Name, q) || Contains(l.School, q) || Contains(l.ClassName, q)).ToList();
        // The selection is restored by id after the rebuild; if the filter hides it, Selected
        // becomes null and Items is cleared.
        var keep = Selected?.Id;
        Lists.Clear();
        foreach (var l in filtered) Lists.Add(l);
        Selected = keep is int id
            ? Lists.FirstOrDefault(l => l.Id == id)
            : null;
    }

    /// <summary>
    /// Case-insensitive substring match, where an empty needle always matches.
    /// </summary>
    private static bool Contains(string hay, string needle)
        => needle.Length == 0 || hay.Contains(needle, StringComparison.OrdinalIgnoreCase);

    partial void OnSelectedChanged(SchoolListSummary? value)
    {
        Items.Clear();
        if (value is null) return;
        foreach (var i in _svc.GetItems(value.Id)) Items.Add(i);
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is null) return;
        _svc.Delete(Selected.Id);
        Refresh();
        Items.Clear();
    }

    [RelayCommand]
    private void CopyName()
    {
        if (Selected is null) return;
        // Clipboard errors are shown through ErrorMessage rather than thrown.
        try { System.Windows.Clipboard.SetText(Selected.Name); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }
}
