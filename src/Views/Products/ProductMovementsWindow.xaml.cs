/*
 * Opens a window listing stock movements for one product, built on a ProductMovementsViewModel
 * with its own StockMovementService.
 */
using System.Windows;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Products;

public partial class ProductMovementsWindow : Window {
    // Ana pencereyi bloklamadan acilir (Show, ShowDialog degil).
    private ProductMovementsWindow(ProductMovementsViewModel vm) {
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>
    /// Each call opens a new window, so the same product can be shown in several at once; barcode
    /// defaults to null.
    /// </summary>
    public static void Open(int productId, string productName, string? barcode = null) {
        var stockSvc = new StockMovementService(() => new Data.EczaDbContext());
        var w = new ProductMovementsWindow(
            new ProductMovementsViewModel(productId, productName, barcode, stockSvc)) {
            Title = "Ürün Hareketleri — " + productName,
            Owner = Application.Current.MainWindow
        };
        w.Show();
    }
}
