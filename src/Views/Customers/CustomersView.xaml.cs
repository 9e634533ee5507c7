/*
 * Hosts the customer list with its own view model and makes a right-click select the row under the
 * pointer before the context menu acts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Customers;

public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();
        DataContext = new CustomerViewModel();
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Sağ tıklanan satırı seç (context menü doğru müşteri için çalışsın)
        DependencyObject? src = e.OriginalSource as DependencyObject;
        // Climbs parents until a DataGridRow appears, and src becomes null when the click was
        // outside any row.
        while (src != null && src is not DataGridRow)
            src = System.Windows.Media.VisualTreeHelper.GetParent(src);
        if (src is DataGridRow row) row.IsSelected = true;
    }
}
