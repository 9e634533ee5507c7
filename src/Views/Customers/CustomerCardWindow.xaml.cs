/*
 * Opens a modal customer card that creates a customer when the id is null and edits one otherwise,
 * returning whether it was saved. The window takes its title and its closing result from the view
 * model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Customers;

public partial class CustomerCardWindow : Window
{
    private CustomerCardWindow(CustomerCardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // IsExisting and Name are read once here, so later edits to the name do not change the
        // title.
        Title = vm.IsExisting ? $"Müşteri Kartı — {vm.Name}" : "Yeni Müşteri Kartı";
        vm.RequestClose += result => DialogResult = result;
    }

    /// <summary>
    /// Müşteri kartını açar.
    /// customerId null ise yeni müşteri; dolu ise düzenleme.
    /// Kaydedildiyse true döner (liste yenilenebilir).
    /// </summary>
    public static bool Open(int? customerId)
    {
        var vm = new CustomerCardViewModel(new CustomerService(() => new EczaDbContext()), customerId);
        var win = new CustomerCardWindow(vm)
        {
            Owner = Application.Current.MainWindow,
        };
        return win.ShowDialog() == true;
    }

    private void ContactsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing unless the selection is a CustomerRow and the DataContext is the card's
        // view model, in which case the row goes to the contact command.
        if (sender is DataGrid grid && grid.SelectedItem is CustomerRow row
            && DataContext is CustomerCardViewModel vm)
            vm.OpenContactCommand.Execute(row);
    }
}
