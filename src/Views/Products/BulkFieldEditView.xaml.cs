/*
 * Code-behind for the bulk field edit screen, which builds its own view model and forwards
 * double-clicked search results to it.
 */
using CybeZa.WPF.ViewModels;
using CybeZa.WPF.Services.Data;
using System.Windows.Controls;
using System.Windows.Input;

namespace CybeZa.WPF.Views.Products;

public partial class BulkFieldEditView : System.Windows.Controls.UserControl
{
    private BulkFieldEditViewModel Vm => (BulkFieldEditViewModel)DataContext;

    public BulkFieldEditView()
    {
        InitializeComponent();
        DataContext = new BulkFieldEditViewModel();
    }

    private void SearchResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a ProductRow selection is added; a double-click with nothing selected does nothing.
        if (((System.Windows.Controls.ListBox)sender).SelectedItem is ProductRow p)
            Vm.AddSearchResultCommand.Execute(p);
    }
}
