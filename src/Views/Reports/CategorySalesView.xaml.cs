/*
 * Loads the markup, then binds each created view to a new CategorySalesViewModel.
 */
using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Reports;

public partial class CategorySalesView : UserControl
{
    public CategorySalesView()
    {
        InitializeComponent();
        DataContext = new CategorySalesViewModel();
    }
}
