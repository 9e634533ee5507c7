/*
 * Shows the market screen on a MarketViewModel it creates and lets a right-click select the row
 * under the pointer.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Market;

public partial class MarketView : System.Windows.Controls.UserControl {
    public MarketView() {
        InitializeComponent();
        DataContext = new MarketViewModel();
    }

    // Saga tiklanan satiri da secili yap (menu hedefi)
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
        var el = e.OriginalSource as DependencyObject;
        // The pointer usually hits an element inside a cell, so climb to its row; reaching null,
        // as over a header or blank area, selects nothing.
        while (el != null && el is not System.Windows.Controls.DataGridRow)
            el = VisualTreeHelper.GetParent(el);
        if (el is System.Windows.Controls.DataGridRow row) row.IsSelected = true;
    }
}
