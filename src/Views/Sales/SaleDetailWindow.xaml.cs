using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Sales;

public partial class SaleDetailWindow : Window
{
    private SaleDetailWindow(SaleDetailViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += result => DialogResult = result;
    }

    // Returns true when the dialog closes with a change (so the caller can refresh)
    public static bool Open(SaleRow sale)
    {
        // Sale items are read before the window is built, so the view model starts with them
        // already loaded.
        var vm = new SaleDetailViewModel(sale, new SalesHistoryService(() => new Data.EczaDbContext()).GetItems(sale.Id));
        var win = new SaleDetailWindow(vm) { Owner = Application.Current.MainWindow };
        // Closing without a result gives null, treated as no change.
        return win.ShowDialog() == true;
    }

    // Select the row under the right-click so a context-menu action targets that row
    private void ItemsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element; a click outside any row selects nothing.
        DependencyObject? d = (DependencyObject)e.OriginalSource;
        while (d is not null && d is not DataGridRow) d = VisualTreeHelper.GetParent(d);
        if (d is DataGridRow row) row.IsSelected = true;
    }
}
