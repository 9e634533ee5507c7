/*
 * Loads the markup, then binds the view to a new AccountingViewModel instance.
 */
using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Reports;

public partial class AccountingView : UserControl
{
    public AccountingView()
    {
        InitializeComponent();
        DataContext = new AccountingViewModel();
    }
}
