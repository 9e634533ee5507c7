/*
 * Home screen that refreshes its view model's data whenever it becomes visible.
 */
using System.Windows;
using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Home;

public partial class HomeView : UserControl
{
    private HomeViewModel Vm => (HomeViewModel)DataContext;

    public HomeView()
    {
        InitializeComponent();
        DataContext = new HomeViewModel();
        IsVisibleChanged += HomeView_IsVisibleChanged;
    }

    private void HomeView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // IsVisibleChanged also fires when the view is hidden, and this check limits refreshing to
        // when it is shown.
        if (IsVisible) Vm.RefreshCommand.Execute(null);
    }
}
