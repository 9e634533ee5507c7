/*
 * Creates the waste report view model and makes a right-click in the waste grid first select the
 * row it lands on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CybeZa.WPF.Views.Reports
{
    public partial class WasteReportView : System.Windows.Controls.UserControl
    {
        public WasteReportView()
        {
            InitializeComponent();
            DataContext = new ViewModels.WasteReportViewModel();
        }

        private void WasteGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? d = (DependencyObject)e.OriginalSource;
            // Searches upward from the clicked element; when no DataGridRow encloses it, the loop
            // ends at null and the selection stays as it was.
            while (d != null && d is not System.Windows.Controls.DataGridRow)
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            if (d is System.Windows.Controls.DataGridRow row)
                row.IsSelected = true;
        }
    }
}
