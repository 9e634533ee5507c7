/*
 * Opens a modal window for entering opening balances in a batch, after a permission check, and
 * lets the view model move focus to AdBox.
 */
using System.Windows;
using System.Windows.Controls;
using CybeZa.WPF.Services;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Customers;

public partial class OpeningBalanceBatchWindow : Window
{
    private OpeningBalanceBatchWindow(OpeningBalanceBatchViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.FocusRequested += () => AdBox.Focus();
    }

    /// <summary>Toplu devir penceresini açar.</summary>
    public static bool Open()
    {
        if (!Permissions.EnsureCode("eylem.devir_bakiye", "Toplu devir girişi")) return false;
        var vm = new OpeningBalanceBatchViewModel();
        var win = new OpeningBalanceBatchWindow(vm)
        {
            Owner = Application.Current?.MainWindow
        };
        win.ShowDialog();
        // This window never sets DialogResult, so success is judged by whether the view model
        // collected any entries rather than by the result of ShowDialog.
        return vm.Entries.Count > 0;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
