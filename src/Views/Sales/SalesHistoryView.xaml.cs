/*
 * Hosts the sales history grid bound to a new SalesHistoryViewModel, hiding the colKar columns and
 * the Kar label and panels unless the session has the alan.karlilik permission. Double-clicking a
 * sale row opens its detail dialog, and the view model's refresh command runs only when that
 * dialog reports a change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.Services;
using CybeZa.WPF.Controls;
using CybeZa.WPF.ViewModels;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Views.Sales;

public partial class SalesHistoryView : UserControl
{
    public SalesHistoryView()
    {
        InitializeComponent();
        DataContext = new SalesHistoryViewModel();
        // The permission is checked once, at construction, so the columns stay hidden for this
        // view's lifetime.
        if (!Session.HasPermission("alan.karlilik"))
        {
            colKar.Visibility = Visibility.Collapsed;
            colKarDetail.Visibility = Visibility.Collapsed;
            masterKarLabel.Visibility = Visibility.Collapsed;
            masterKarPanel.Visibility = Visibility.Collapsed;
            detailKarPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void TemizleBtn_Click(object sender, RoutedEventArgs e) => GridFilter.ClearAllFilters(MasterGrid);

    // Select the row under the right-click so a context-menu action targets that row
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? d = (DependencyObject)e.OriginalSource;
        while (d is not null && d is not DataGridRow) d = VisualTreeHelper.GetParent(d);
        if (d is DataGridRow row) row.IsSelected = true;
    }

    private void MasterGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // No selection or a non-SaleRow item does nothing, and a false result from Open skips the
        // refresh.
        if (sender is not DataGrid dg) return;
        // Open the selected sale; refresh the list if it was changed
        if (dg.SelectedItem is SaleRow sale && SaleDetailWindow.Open(sale))
            (DataContext as SalesHistoryViewModel)?.RefreshCommand.Execute(null);
    }
}
