using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.Services;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Collections;

public partial class CollectionsView : UserControl
{
    /// <summary>
    /// Throws if DataContext is replaced by another type.
    /// </summary>
    private CollectionsViewModel Vm => (CollectionsViewModel)DataContext;

    public CollectionsView()
    {
        InitializeComponent();
        DataContext = new CollectionsViewModel();
        IsVisibleChanged += CollectionsView_IsVisibleChanged;
    }

    // Bekleyen bir müşteri yönlendirmesi varsa görünür olunca listeyi yenileyip o müşteriyi seç.
    private void CollectionsView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible && ShellNav.PendingCustomerId is { } id)
        {
            // Cleared first so the redirect applies once; later visibility changes won't reselect.
            ShellNav.PendingCustomerId = null;
            // Reload before looking up so a newly added customer is found; an id not in the list
            // leaves nothing selected.
            Vm.Refresh();
            Vm.Selected = Vm.Customers.FirstOrDefault(c => c.Id == id);
        }
    }

    // Satıra sağ-tık menüsü açılmadan önce sağ tıklanan satırı seçili yap — diğer gridlerde de aynı kalıp.
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject d = (DependencyObject)e.OriginalSource;
        while (d != null && d is not DataGridRow)
            d = VisualTreeHelper.GetParent(d);
        if (d is DataGridRow row)
            row.IsSelected = true;
    }
}
