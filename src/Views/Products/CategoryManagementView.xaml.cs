/*
 * Code-behind for the category management screen, which creates its own view model and makes a
 * right-click select the grid row under the pointer.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace CybeZa.WPF.Views.Products;

public partial class CategoryManagementView : System.Windows.Controls.UserControl
{
    public CategoryManagementView()
    {
        InitializeComponent();
        DataContext = new ViewModels.CategoryManagementViewModel();
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DataGrid'in e.OriginalSource üstündeki DataGridRow'u buluyoruz.
        System.Windows.DependencyObject? d = (System.Windows.DependencyObject)e.OriginalSource;
        // Walks up the visual tree from the clicked element to its DataGridRow; a click outside
        // any row reaches the root and leaves the selection unchanged.
        while (d != null && d is not System.Windows.Controls.DataGridRow)
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        if (d is System.Windows.Controls.DataGridRow row)
            row.IsSelected = true;
    }
}
