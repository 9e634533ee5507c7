/*
 * User management view. Its PasswordBox feeds NewPassword one way. The view model clears the box
 * by setting NewPassword to an empty string, which the PropertyChanged handler turns into Clear on
 * the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Users;

public partial class UsersView : UserControl
{
    private readonly UsersViewModel _vm;

    public UsersView()
    {
        InitializeComponent();
        DataContext = _vm = new UsersViewModel();
        _vm.PropertyChanged += (_, e) =>
        {
            // Only an empty value is acted on; other values came from the box itself, so writing
            // them back is not needed.
            if (e.PropertyName == nameof(UsersViewModel.NewPassword) && _vm.NewPassword.Length == 0)
                NewPasswordBox.Clear();
        };
    }

    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Same row-selection walk as in the stock view: the nearest DataGridRow ancestor of the
        // click gets selected.
        DependencyObject? obj = (DependencyObject)e.OriginalSource;
        while (obj != null && obj is not DataGridRow) obj = VisualTreeHelper.GetParent(obj);
        if (obj is DataGridRow row) row.IsSelected = true;
    }

    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.NewPassword = NewPasswordBox.Password;
}
