/*
 * Code-behind for the purchase return screen: it creates its view model and, on double-click,
 * opens PurchaseDetailWindow for the selected row.
 */
using CybeZa.WPF.Services.Data;
using System.Windows.Controls;
using System.Windows.Input;

namespace CybeZa.WPF.Views.Purchasing;

public partial class PurchaseReturnView : System.Windows.Controls.UserControl
{
    public PurchaseReturnView()
    {
        InitializeComponent();
        DataContext = new ViewModels.PurchaseReturnViewModel();
    }

    private void RecentGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks with no PurchaseRow selected are ignored.
        if (sender is DataGrid dg && dg.SelectedItem is PurchaseRow row)
            PurchaseDetailWindow.Open(row);
    }
}
