/*
 * Stock list view that creates its own StockViewModel. For users without the "alan.maliyet"
 * permission, it collapses the purchase and value columns and the stock-value panel. A right click
 * selects the row under the pointer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.Services;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Stock;

public partial class StockView : UserControl
{
    public StockView()
    {
        InitializeComponent();
        DataContext = new StockViewModel();

        // The permission is checked once, when the view is constructed.
        if (!Session.HasPermission("alan.maliyet"))
        {
            colAlis.Visibility = Visibility.Collapsed;
            colDeger.Visibility = Visibility.Collapsed;
            StokDegeriPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element to its DataGridRow. A click outside
        // any row changes nothing.
        DependencyObject? obj = (DependencyObject)e.OriginalSource;
        while (obj != null && obj is not DataGridRow) obj = VisualTreeHelper.GetParent(obj);
        if (obj is DataGridRow row) row.IsSelected = true;
    }
}
