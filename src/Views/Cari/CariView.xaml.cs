using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Cari;

public partial class CariView : UserControl
{
    public CariView()
    {
        InitializeComponent();
        DataContext = new CariViewModel();
    }

    // Satıra sağ-tık menüsü açılmadan önce sağ tıklanan satırı seçili yap — diğer gridlerde de (CollectionsView) aynı kalıp.
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject d = (DependencyObject)e.OriginalSource;
        // Climb from the clicked element up to its row; clicks outside rows reach null and change
        // nothing.
        while (d != null && d is not DataGridRow)
            d = VisualTreeHelper.GetParent(d);
        if (d is DataGridRow row)
            row.IsSelected = true;
    }

    // Satıra çift tık → seçili kayıt için Düzenle komutu.
    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Edit runs only with a selection; nothing happens otherwise.
        if (DataContext is CariViewModel vm && vm.Selected != null)
            vm.EditCommand.Execute(null);
    }
}
