/*
 * Opens a modal waste dialog for one product on a WasteViewModel and reports whether it closed
 * with a true result through RequestClose.
 */
using System.Windows;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Products;

public partial class WasteWindow : Window {
    private WasteWindow(WasteViewModel vm) {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += result => DialogResult = result;
    }

    /// <summary>
    /// currentStock is the value the caller holds at this moment and is passed straight to the view
    /// model.
    /// </summary>
    public static bool Open(int productId, string productName, int currentStock) {
        var svc = new ProductService(() => new Data.EczaDbContext());
        var w = new WasteWindow(new WasteViewModel(svc, productId, productName, currentStock)) {
            Owner = Application.Current.MainWindow
        };
        return w.ShowDialog() == true;
    }
}
