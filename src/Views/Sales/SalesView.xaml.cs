using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.Controls;
using CybeZa.WPF.Models;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Sales;

public partial class SalesView : UserControl
{
    public SalesView()
    {
        InitializeComponent();
        DataContext = new SalesViewModel();
        // Ekran yüklendiğinde arama kutusu odak alır.
        Loaded += (_, _) => SearchInput.Focus();
    }

    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F3)
        {
            // SelectAll lets the next typed text replace the previous search.
            SearchInput.Focus(); SearchInput.SelectAll(); e.Handled = true;
        }
        else if (e.Key == Key.System && e.SystemKey == Key.F10 && Keyboard.Modifiers == ModifierKeys.None)
        {
            // F10 (sistem tuşu olarak gelir) — doğrudan kartla ödeme.
            if (DataContext is SalesViewModel vm)
            { vm.PayWithCommand.Execute(CybeZa.WPF.Models.PaymentMethod.Kart); e.Handled = true; }
        }
    }

    // Right-click leaves no selected row, so the grid's CommandBindings
    // (CanExecute needs SelectedItem) would never apply; select the row first
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? d = (DependencyObject)e.OriginalSource;
        while (d != null && d is not DataGridRow) d = VisualTreeHelper.GetParent(d);
        if (d is DataGridRow row) row.IsSelected = true;
    }

    // Satır kutuları — Enter odağı bir sonraki alana taşır (girilen değer
    // odak kaybında uygulanır).
    private void QtyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key handled stops Enter from also reaching the grid or a default button.
        if (e.Key != Key.Enter || sender is not TextBox tb) return;
        tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        e.Handled = true;
    }

    // Odak kaybında kutu, kaynaktaki değeri yeniden gösterir.
    private void QtyBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }

    /// <summary>
    /// One field serves every price box. It holds the value from the latest GotFocus, because only
    /// one box has focus at a time.
    /// </summary>
    private decimal _priceEditOld;

    // Line price edit: capture the value when the editing cell gets focus.
    private void PriceBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.DataContext is CartLineModel line)
            _priceEditOld = line.UnitPrice;
    }

    // Line price edit: push the binding, then commit with the old price.
    private void PriceBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not CartLineModel line) return;
        // The source is updated first, so the line already holds the typed price when the commit
        // runs with the old one.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (DataContext is SalesViewModel vm) vm.CommitLinePrice(line, _priceEditOld);
    }

    // Satır indirimi — odak kaybında binding'i yazıp satıra uygular (Enter da
    // odak kaybettirir).
    private void DiscountBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not CartLineModel line) return;
        // The source is updated first, so the line already holds the typed discount when the
        // commit runs.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (DataContext is SalesViewModel vm) vm.CommitLineDiscount(line);
    }
}
