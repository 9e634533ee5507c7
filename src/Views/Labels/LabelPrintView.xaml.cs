/*
 * Hosts the label-printing screen around a LabelPrintViewModel it creates itself; products reach
 * it from a pending id in ShellNav when the view is shown, or from a double-click on the results
 * list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Labels;

public partial class LabelPrintView : System.Windows.Controls.UserControl {
    /// <summary>
    /// Casts on every access, so DataContext must stay the LabelPrintViewModel set in the
    /// constructor.
    /// </summary>
    private LabelPrintViewModel Vm => (LabelPrintViewModel)DataContext;

    public LabelPrintView() {
        InitializeComponent();
        DataContext = new LabelPrintViewModel();
        IsVisibleChanged += LabelPrintView_IsVisibleChanged;
    }

    // Gorunur olunca baska sayfadan bekleyen urun varsa etikete ekle
    private void LabelPrintView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
        // The event fires on hide as well as show, so only a show with a pending id acts; clearing
        // the id first keeps a later show from adding the same product again.
        if (IsVisible && ShellNav.PendingLabelProductId is { } id) {
            ShellNav.PendingLabelProductId = null;
            Vm.AddProductById(id);
        }
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        if (sender is ListBox lb && lb.SelectedItem is ProductRow row)
            Vm.AddProduct(row);
    }

    // QTY kutusunda Enter => adet yazildi, imleci sonraki alana gonder.
    private void QtyBox_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Enter && sender is TextBox tb) {
            tb.MoveFocus(new System.Windows.Input.TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
        }
    }

    // QTY kutusu odagi kaybedince kutuyu baglanan degerle yenile
    private void QtyBox_LostFocus(object sender, RoutedEventArgs e) {
        // Does nothing if the box has no Text binding.
        if (sender is TextBox tb)
            tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
    }
}
