/*
 * Loads the markup, then binds each new view to a fresh DailyReportViewModel.
 */
using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Reports;

public partial class DailyReportView : UserControl
{
    public DailyReportView()
    {
        InitializeComponent();
        DataContext = new DailyReportViewModel();
    }
}
