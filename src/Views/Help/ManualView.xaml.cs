/*
 * Shows the manual with its own view model and opens the update check dialog from a button.
 */
using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Help;

public partial class ManualView : UserControl
{
    public ManualView()
    {
        InitializeComponent();
        DataContext = new ManualViewModel();
    }

    private void CheckUpdates_Click(object sender, System.Windows.RoutedEventArgs e) => UpdateCheckWindow.Open();
}
