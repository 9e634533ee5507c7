/*
 * Opens a modal product card, new or existing, on a ProductCardViewModel with its own services,
 * closing when the view model raises RequestClose.
 */
using System.Windows;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Products;

public partial class ProductCardWindow : Window {
    private ProductCardWindow(ProductCardViewModel vm) {
        InitializeComponent();
        DataContext = vm;
        Title = vm.IsExisting ? $"Ürün Kartı — {vm.Name}" : "Yeni Ürün Kartı";
        vm.RequestClose += result => DialogResult = result;
    }

    // productId null => yeni kart; dolu => mevcut düzenleme
    public static bool Open(int? productId) {
        var svc = new ProductService(() => new Data.EczaDbContext());
        var cari = new CariService(() => new Data.EczaDbContext());
        var w = new ProductCardWindow(new ProductCardViewModel(svc, cari, productId)) {
            Owner = Application.Current.MainWindow
        };
        // Only an explicit true counts; a null result, as from closing the window without a
        // result, yields false.
        return w.ShowDialog() == true;
    }
}
