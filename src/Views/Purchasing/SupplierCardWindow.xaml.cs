/*
 * Modal supplier card dialog: Open builds SupplierCardViewModel for the given id, possibly null,
 * and returns true only when the view model closes it with a true result.
 */
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;
using System.Windows;
namespace CybeZa.WPF.Views.Purchasing;

public partial class SupplierCardWindow : System.Windows.Window
{
    private SupplierCardWindow(SupplierCardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // IsExisting and Name are read once here, so later name edits do not change the title.
        Title = vm.IsExisting ? $"Tedarikçi Kartı — {vm.Name}" : "Yeni Tedarikçi";
        vm.RequestClose += result => DialogResult = result;
    }

    public static bool Open(int? supplierId)
    {
        var cariService     = new CariService(() => new Data.EczaDbContext());
        var purchaseService = new PurchaseService(() => new Data.EczaDbContext());
        var vm = new SupplierCardViewModel(cariService, purchaseService, supplierId);

        return new SupplierCardWindow(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog() == true;
    }
}
