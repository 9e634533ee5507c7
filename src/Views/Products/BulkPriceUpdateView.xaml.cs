/*
 * Code-behind for the bulk price update screen. It creates its own view model and sends
 * double-clicked search results to the add command. It also tidies each price text box as the user
 * leaves it, including by pressing Enter.
 */
using CybeZa.WPF.ViewModels;
using CybeZa.WPF.Services.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace CybeZa.WPF.Views.Products;

public partial class BulkPriceUpdateView : System.Windows.Controls.UserControl
{
    private BulkPriceUpdateViewModel Vm => (BulkPriceUpdateViewModel)DataContext;

    public BulkPriceUpdateView()
    {
        InitializeComponent();
        DataContext = new BulkPriceUpdateViewModel();
    }

    private void SearchResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (((System.Windows.Controls.ListBox)sender).SelectedItem is ProductRow p)
            Vm.AddSearchResultCommand.Execute(p);
    }

    private void PriceBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (sender is not System.Windows.Controls.TextBox tb) return;
        // Enter'a basılınca bir sonraki öğeye geç.
        tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        // Marking the event handled keeps the Enter key from also reaching the text box.
        e.Handled = true;
    }

    // Odak kaybederken, binding target'ını manuel olarak tetikle.
    private void PriceBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox tb) return;
        // Reloads the text box from its bound source; with no binding on Text the expression is
        // null and this step is skipped.
        var expr = tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
        expr?.UpdateTarget();

        // Satırın metnini fiyatın biçimlenmiş değerine eşitle.
        if (tb.DataContext is BulkPriceRow row && row.NewPrice.HasValue)
        {
            // Example: a NewPrice of 12.5 becomes 12.50 with the current culture's decimal
            // separator, and the text is reassigned only when it differs.
            var formatted = row.NewPrice!.Value.ToString("F2");
            if (row.NewPriceText != formatted) row.NewPriceText = formatted;
        }
    }
}
