/*
 * Shows the needs screen on a NeedsViewModel it creates and selects the row under a right-click.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Office;

public partial class NeedsView : System.Windows.Controls.UserControl {
    public NeedsView() {
        InitializeComponent();
        DataContext = new NeedsViewModel();
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
        // Walks parents from the clicked element up to the enclosing DataGridRow, stopping at null
        // when the click was outside any row.
        var el = e.OriginalSource as DependencyObject;
        while (el != null && el is not System.Windows.Controls.DataGridRow)
            el = VisualTreeHelper.GetParent(el);
        if (el is System.Windows.Controls.DataGridRow row) row.IsSelected = true;
    }
}
