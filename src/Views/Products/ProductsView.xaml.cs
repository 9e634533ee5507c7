/*
 * Shows the product list on a ProductsViewModel it creates; when shown it jumps to a product id
 * left in ShellNav, a right-click selects the row beneath it, and a double-click edits the
 * selected product.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.Services;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Products;

public partial class ProductsView : System.Windows.Controls.UserControl {
    private ProductsViewModel Vm => (ProductsViewModel)DataContext;

    public ProductsView() {
        InitializeComponent();
        DataContext = new ProductsViewModel();
        IsVisibleChanged += ProductsView_IsVisibleChanged;
    }

    // Baska sayfadan gelen PendingProductId: gorunur olunca o urune odaklan ve satira in.
    private void ProductsView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
        // Fires on hide too, so only a show with a pending id acts; the id is cleared first so it
        // is consumed once.
        if (IsVisible && ShellNav.PendingProductId is { } id) {
            ShellNav.PendingProductId = null;
            Vm.FocusProduct(id);
            // Scrolls only if FocusProduct left a selection.
            if (Vm.Selected is not null)
                ProductsGrid.ScrollIntoView(Vm.Selected);
        }
    }

    // Saga tiklanan satiri da secili yap (menu hedefi secili satir)
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
        var el = e.OriginalSource as DependencyObject;
        while (el != null && el is not System.Windows.Controls.DataGridRow)
            el = VisualTreeHelper.GetParent(el);
        if (el is System.Windows.Controls.DataGridRow row) row.IsSelected = true;
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        // Uses the current selection, not the clicked cell.
        if (Vm.Selected != null) Vm.EditCommand.Execute(null);
    }
}
