/*
 * Shows the product merge screen on a ProductMergeViewModel it creates; double-clicking a product
 * in the source or target list picks it through the matching view model command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Products;

public partial class ProductMergeView : UserControl {
    private ProductMergeViewModel Vm => (ProductMergeViewModel)DataContext;

    public ProductMergeView() {
        InitializeComponent();
        DataContext = new ProductMergeViewModel();
    }

    private void SourceList_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        // Passes the selected ProductRow as the command parameter; with no ProductRow selected the
        // double-click is ignored.
        if (sender is ListBox lb && lb.SelectedItem is CybeZa.WPF.Services.Data.ProductRow row)
            Vm.PickSourceCommand.Execute(row);
    }

    private void TargetList_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        if (sender is ListBox lb && lb.SelectedItem is CybeZa.WPF.Services.Data.ProductRow row)
            Vm.PickTargetCommand.Execute(row);
    }
}
