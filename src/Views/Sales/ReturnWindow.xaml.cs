using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Sales;

// Satış iadesi ekranı — Refund yetkisi kapısıyla açılır.
public partial class ReturnWindow : Window
{
    private ReturnWindow(ReturnViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Title = $"İade — Fiş {vm.InvoiceNumber}";
        // The view model closes the dialog by setting DialogResult, which works only because Open
        // shows it with ShowDialog.
        vm.RequestClose += result => DialogResult = result;
    }

    // Returns true if at least one item was returned (so the caller can refresh)
    public static bool Open(int invoiceId, string invoiceNumber)
    {
        // Yetki kontrolü burada — hiçbir çağıranın ayrıca kontrol etmesi gerekmez.
        if (!Permissions.Ensure(Permission.Refund, "Satış iadesi")) return false;
        var vm = new ReturnViewModel(invoiceId, invoiceNumber);
        var win = new ReturnWindow(vm) { Owner = Application.Current?.MainWindow };
        // Closing without a result gives null, which counts as nothing returned.
        return win.ShowDialog() == true;
    }

    // İade adedi — Enter odağı bir sonraki alana taşır.
    private void QtyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb) return;
        // Marking the key handled stops Enter from also reaching the grid or a default button.
        tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        e.Handled = true;
    }

    // Odak kaybında kutu, kaynaktaki değeri yeniden gösterir — görünen ile
    // yakalanan değer aynı kalır.
    private void QtyBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }
}
