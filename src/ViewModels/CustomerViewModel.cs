/*
 * Shows the customer list and keeps two figures for the rows that are currently visible: the row
 * count and the balance total. Refresh asks the service for customers matching SearchText, refills
 * Rows, and then recomputes those figures from the collection's default view, so any filter
 * applied to that view is taken into account. The new, edit and batch-opening commands open a
 * window and reload the list only when the window returns true. The copy commands put fields of
 * Selected on the clipboard and report problems through ErrorMessage. The collections command
 * hands the selected id to the shell before it asks the shell to open a tab.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Reporting;
using CybeZa.WPF.Views.Customers;
using MessageBox = System.Windows.MessageBox;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Customer management: searchable list with column filters, visible
/// balance totals and quick actions on the selected customer.
/// </summary>
public partial class CustomerViewModel : BaseViewModel
{
    private readonly CustomerService _svc = new(() => new EczaDbContext());

    /// <summary>The loaded customers; shown through a ICollectionView.</summary>
    public ObservableCollection<CustomerRow> Rows { get; } = [];

    [ObservableProperty]
    private CustomerRow? _selected;

    /// <summary>Free-text search over name / phone / tax number.</summary>
    [ObservableProperty]
    private string _searchText = "";

    /// <summary>Kayıt sayacı (görünen kayıtlar).</summary>
    [ObservableProperty]
    private int _itemCount;

    /// <summary>Görünen müşterilerin güncel bakiye toplamı.</summary>
    [ObservableProperty]
    private decimal _balanceSum;

    public CustomerViewModel()
    {
        // Loads the first list with the initial empty search text, so the grid is filled before
        // anything is typed.
        Refresh();
    }

    /// <summary>
    /// Every change to SearchText runs a full Refresh, which queries the service again.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Refresh();

    [RelayCommand]
    private void Refresh()
    {
        // Clearing first keeps rows from the previous search out of the new result.
        Rows.Clear();
        foreach (var r in _svc.Search(SearchText))
            Rows.Add(r);
        // The figures are recalculated after the refill because they are read from the view, not
        // from the service result.
        RecomputeVisibleAggregates();
    }

    [RelayCommand]
    private void New()
    {
        // Passes null instead of a customer id; the list reloads only when the window returns
        // true.
        if (CustomerCardWindow.Open(null))
            Refresh();
    }

    [RelayCommand]
    private void Edit()
    {
        if (Selected == null) return;
        if (CustomerCardWindow.Open(Selected.Id))
            Refresh();
    }

    [RelayCommand]
    private void OpenBatchOpening()
    {
        if (OpeningBalanceBatchWindow.Open())
            Refresh();
    }

    private void RecomputeVisibleAggregates()
    {
        // The default view applies whatever filter is set on Rows. For example, if the balances
        // are 100, -40 and 25 and a filter hides the -40 row, ItemCount is 2 and BalanceSum is
        // 125.
        var visible = CollectionViewSource.GetDefaultView(Rows).Cast<CustomerRow>().ToList();
        ItemCount = visible.Count;
        BalanceSum = visible.Sum(r => r.Balance);
    }

    [RelayCommand]
    private void ColumnFilterChanged(bool hasAny) => RecomputeVisibleAggregates();

    [RelayCommand]
    private void CopyName()
    {
        if (Selected == null)
            return;
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the exception
            // is turned into ErrorMessage instead of escaping the command.
            System.Windows.Clipboard.SetText(Selected.Name);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void CopyPhone()
    {
        if (Selected == null)
            return;
        // A customer without a phone gets a message and nothing is copied.
        if (string.IsNullOrWhiteSpace(Selected.Phone))
        {
            ErrorMessage = "Bu müşterinin telefonu yok.";
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(Selected.Phone);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void CopyTaxId()
    {
        if (Selected == null)
            return;
        if (string.IsNullOrWhiteSpace(Selected.TaxId))
        {
            ErrorMessage = "Bu müşterinin TC/Vergi No bilgisi yok.";
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(Selected.TaxId);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenCollections()
    {
        if (Selected == null)
            return;
        // The id has to be set before OpenTab runs so the collections tab can read it. If OpenTab
        // is null, no tab opens but the id stays set.
        ShellNav.PendingCustomerId = Selected.Id;
        ShellNav.OpenTab?.Invoke("collections", "Tahsilat");
    }

    [RelayCommand]
    private void OpenAccountMovements()
    {
        if (Selected == null)
            return;
        CustomerAccountWindow.Open(Selected.Id);
    }
}
