/*
 * Shows a customer's account statement in a modeless window, built on customer, ledger and sales
 * history services that each create their own database context. Double-clicking a sale opens its
 * detail dialog, and the statement is refreshed only when that dialog returns true.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;
using CybeZa.WPF.Views.Sales;

namespace CybeZa.WPF.Views.Customers;

public partial class CustomerAccountWindow : Window
{
    /// <summary>
    /// Valid only after the constructor has assigned the view model, since it simply casts
    /// DataContext.
    /// </summary>
    private CustomerAccountViewModel Vm => (CustomerAccountViewModel)DataContext;

    private CustomerAccountWindow(CustomerAccountViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>Müşteri cari ekstre penceresini açar.</summary>
    public static void Open(int customerId)
    {
        var win = new CustomerAccountWindow(new CustomerAccountViewModel(
            customerId,
            new CustomerService(() => new EczaDbContext()),
            new CustomerLedgerService(() => new EczaDbContext()),
            new SalesHistoryService(() => new EczaDbContext())))
        {
            Owner = Application.Current.MainWindow
        };
        // Show is not modal, so Open returns at once without waiting for the window to close.
        win.Show();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void SalesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid || grid.SelectedItem is not SaleRow row) return;
        if (SaleDetailWindow.Open(row))
            Vm.RefreshCommand.Execute(null);
    }

    private void AccountGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Sağ tıklanan satırı seç (context menü hareket kaydında doğru veri için gerekli).
        DependencyObject? src = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the clicked element until a row is found or the root is
        // passed, so a right-click outside any row selects nothing.
        while (src != null && src is not DataGridRow)
            src = VisualTreeHelper.GetParent(src);
        if (src is DataGridRow row) row.IsSelected = true;
    }
}
