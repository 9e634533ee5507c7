/*
 * Opens a modal waste entry dialog with no product preset on a WasteEntryViewModel; it closes
 * through RequestClose, and Open returns true only for a true result.
 */
using System.Windows;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Products;

public partial class WasteEntryWindow : Window {
    private WasteEntryWindow(WasteEntryViewModel vm) {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += result => DialogResult = result;
    }

    public static bool Open() {
        var svc = new ProductService(() => new Data.EczaDbContext());
        var w = new WasteEntryWindow(new WasteEntryViewModel(svc)) {
            Owner = Application.Current.MainWindow
        };
        return w.ShowDialog() == true;
    }
}
