/*
 * Modal prompt that confirms a named action against the passwords of Patron-role users. Confirm
 * loads users through UserService, keeps those whose Role equals UserService.Patron and passes
 * them to the view model. The view model ends the dialog through RequestClose. The password is
 * synced in both directions between the PasswordBox and the view model.
 */
using System.ComponentModel;
using System.Windows;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Users;

public partial class PatronPinWindow : Window
{
    private readonly PatronPinViewModel _vm;
    /// <summary>
    /// True while the box is pushing its value into the view model. This stops the resulting
    /// PropertyChanged from writing the same value back into the box.
    /// </summary>
    private bool _suppressPasswordChanged;

    private PatronPinWindow(PatronPinViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        vm.RequestClose += result => DialogResult = result;
        vm.PropertyChanged += Vm_PropertyChanged;

        Loaded += (_, _) => PasswordInput.Focus();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Handles the other direction: when the view model itself changes Password, the box is
        // updated to match.
        if (e.PropertyName != nameof(PatronPinViewModel.Password) || _suppressPasswordChanged) return;
        PasswordInput.Password = _vm.Password;
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _suppressPasswordChanged = true;
        _vm.Password = PasswordInput.Password;
        _suppressPasswordChanged = false;
    }

    /// <summary>Sadece Patron rolündeki kullanıcıların parolaları ile doğrulama.</summary>
    public static bool Confirm(string actionName)
    {
        var svc = new UserService(() => new EczaDbContext());
        // The Patron filter is applied here in memory, after GetAll(false) has returned its list.
        var patrons = svc.GetAll(false).Where(u => u.Role == UserService.Patron).ToList();
        var vm = new PatronPinViewModel(svc, actionName, patrons);
        var win = new PatronPinWindow(vm) { Owner = Application.Current?.MainWindow };
        return win.ShowDialog() == true;
    }
}
