/*
 * Modal dialog around CategoryMergeViewModel: Open builds the service and view model, shows the
 * window over the main window and returns true only when the dialog result is true.
 */
using CybeZa.WPF.ViewModels;
using System.Windows;
namespace CybeZa.WPF.Views.Products;

public partial class CategoryMergeWindow : System.Windows.Window
{
    private CategoryMergeWindow(CategoryMergeViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // The view model closes the dialog by raising RequestClose, and assigning DialogResult
        // ends ShowDialog.
        vm.RequestClose += result => DialogResult = result;
    }

    public static bool Open(int sourceId, string sourceName, int productCount,
        System.Collections.Generic.List<(int Id, string Name)> others)
    {
        var svc = new Services.Data.CategoryService(() => new Data.EczaDbContext());
        var vm  = new CategoryMergeViewModel(svc, sourceId, sourceName, productCount, others);
        var win = new CategoryMergeWindow(vm) { Owner = System.Windows.Application.Current.MainWindow };
        return win.ShowDialog() == true;
    }
}
