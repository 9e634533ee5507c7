/*
 * Code-behind for the goods receipt screen: it creates its view model and opens a detail window
 * for a recent purchase row when it is double-clicked.
 */
using CybeZa.WPF.Services.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace CybeZa.WPF.Views.Purchasing;

public partial class GoodsReceiptView : System.Windows.Controls.UserControl
{
    public GoodsReceiptView()
    {
        InitializeComponent();
        DataContext = new ViewModels.GoodsReceiptViewModel();
    }

    private void RecentGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid dg && dg.SelectedItem is PurchaseRow row)
            PurchaseDetailWindow.Open(row);
    }
}
