/*
 * Opens a modal editor for one collection entry and reports whether it was saved, leaving the
 * decision to close to the view model.
 */
using System.Windows;
using CybeZa.WPF.Data;
using CybeZa.WPF.ViewModels;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Views.Customers;

public partial class CollectionEditWindow : Window
{
    private CollectionEditWindow(CollectionEditViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Setting DialogResult closes a window shown with ShowDialog, so the view model's result
        // both ends the dialog and becomes what Open returns.
        vm.RequestClose += result => DialogResult = result;
    }

    /// <summary>
    /// Tahsilat düzenleme penceresini açar.
    /// true: Kaydedildi.
    /// </summary>
    public static bool Open(int entryId, string customerName, decimal oldAmount)
    {
        var vm = new CollectionEditViewModel(new CustomerLedgerService(() => new EczaDbContext()), entryId, customerName, oldAmount);
        var win = new CollectionEditWindow(vm)
        {
            Owner = Application.Current.MainWindow
        };

        return win.ShowDialog() == true;
    }
}
