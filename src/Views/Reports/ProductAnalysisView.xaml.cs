/*
 * Creates the product analysis view model and makes a right-click on the slow movers grid select
 * the row under the pointer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CybeZa.WPF.Views.Reports
{
    public partial class ProductAnalysisView : System.Windows.Controls.UserControl
    {
        public ProductAnalysisView()
        {
            InitializeComponent();
            DataContext = new ViewModels.ProductAnalysisViewModel();
        }

        private void SlowMoversGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? d = (DependencyObject)e.OriginalSource;
            // Climbs visual parents until a DataGridRow is found or the tree ends, in which case
            // nothing is selected.
            while (d != null && d is not System.Windows.Controls.DataGridRow)
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            if (d is System.Windows.Controls.DataGridRow row)
                row.IsSelected = true;
        }
    }
}
