/*
 * Modal dialog that sets a new password for one user. Open builds a UserService whose factory
 * creates a new EczaDbContext per use, and gives it the user id and name. Open returns true only
 * when the view model closes with a true result. Both PasswordBoxes push their values one way into
 * the view model.
 */
using System.Windows;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Users;

public partial class PinChangeWindow : Window
{
    private readonly PinChangeViewModel _vm;

    private PinChangeWindow(PinChangeViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        vm.RequestClose += result => DialogResult = result;
        // Focus starts on the new-password box once the window has loaded.
        Loaded += (_, _) => NewPasswordInput.Focus();
    }

    private void NewPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.NewPassword = NewPasswordInput.Password;

    private void ConfirmPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.ConfirmPassword = ConfirmPasswordInput.Password;

    public static bool Open(int userId, string userName)
    {
        var svc = new UserService(() => new EczaDbContext());
        var vm = new PinChangeViewModel(svc, userId, userName);
        var win = new PinChangeWindow(vm) { Owner = Application.Current.MainWindow };
        return win.ShowDialog() == true;
    }
}
