/*
 * Opens a modal window to enter or edit one customer's opening balance, gated by the same
 * permission code that the batch window checks.
 */
using System.Windows;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Customers;

public partial class OpeningBalanceWindow : Window
{
    private OpeningBalanceWindow(OpeningBalanceViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += result => DialogResult = result;
    }

    /// <summary>Devir bakiyesi girme/düzenleme penceresini açar.</summary>
    public static bool Open(int customerId, string customerName)
    {
        // Without the permission no window is built, and the caller gets false, just as for a
        // cancelled dialog.
        if (!Permissions.EnsureCode("eylem.devir_bakiye", "Devir bakiyesi işlemi")) return false;
        var vm = new OpeningBalanceViewModel(new CustomerLedgerService(() => new EczaDbContext()), customerId, customerName);
        var win = new OpeningBalanceWindow(vm)
        {
            Owner = Application.Current?.MainWindow
        };
        return win.ShowDialog() == true;
    }
}
