using System.Windows;
using CybeZa.WPF.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Users;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    private LoginWindow(LoginViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        // The view model ends the dialog by setting DialogResult, and ShowDialog returns that
        // value.
        vm.RequestClose += result => DialogResult = result;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Prefill the PasswordBox from ViewModel — PasswordBox's Password
        // property is write-only de facto and doesn't bind, so we have to
        // hand it the value explicitly when the user asked us to remember.
        if (!string.IsNullOrEmpty(_vm.Password))
            PasswordInput.Password = _vm.Password;

        // If username is already filled (remember-me active), focus the
        // password/Enter button instead — less typing on the common path.
        if (_vm.RememberMe && !string.IsNullOrWhiteSpace(_vm.Username))
            LoginButton.Focus();
        else
            UsernameBox.Focus();
    }

    /// <summary>
    /// PasswordBox doesn't bind, so every change is copied one way into the view model.
    /// </summary>
    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.Password = PasswordInput.Password;

    /// <summary>
    /// Modal olarak oturum açma ekranını aç. Kullanıcı başarıyla giriş
    /// yaparsa true, iptal ederse false.
    /// </summary>
    public static bool Open()
    {
        var vm = new LoginViewModel(DbConfig.AppDataDir);

        var win = new LoginWindow(vm);
        var main = Application.Current?.MainWindow;
        // If no window was open yet, WPF makes this window MainWindow, and a window can't own
        // itself. In that case, or when main isn't loaded, the window is centred on screen
        // instead.
        if (main != null && !ReferenceEquals(main, win) && main.IsLoaded)
            win.Owner = main;
        else
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Closing without a result (null) counts as cancelled.
        return win.ShowDialog() == true;
    }

    private void TerminalPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.TerminalPassword = TerminalPasswordInput.Password;
}
