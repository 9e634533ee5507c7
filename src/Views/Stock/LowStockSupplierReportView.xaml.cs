/*
 * Hosts the low-stock supplier report and creates its own view model as the DataContext.
 */
using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Stock;

public partial class LowStockSupplierReportView : UserControl
{
    public LowStockSupplierReportView()
    {
        InitializeComponent();
        DataContext = new LowStockSupplierReportViewModel();
    }
}
