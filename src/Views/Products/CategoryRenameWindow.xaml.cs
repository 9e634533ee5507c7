/*
 * Modal dialog around CategoryRenameViewModel, built by Open with a new CategoryService and shown
 * over the main window.
 */
using CybeZa.WPF.ViewModels;
using System.Windows;
namespace CybeZa.WPF.Views.Products;

public partial class CategoryRenameWindow : System.Windows.Window
{
    private CategoryRenameWindow(CategoryRenameViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += result => DialogResult = result;
    }

    public static bool Open(int id, string oldName)
    {
        var svc = new Services.Data.CategoryService(() => new Data.EczaDbContext());
        var vm  = new CategoryRenameViewModel(svc, id, oldName);
        var win = new CategoryRenameWindow(vm) { Owner = System.Windows.Application.Current.MainWindow };
        // ShowDialog returns a nullable bool, so anything other than true, including closing the
        // window without a result, counts as false.
        return win.ShowDialog() == true;
    }
}
