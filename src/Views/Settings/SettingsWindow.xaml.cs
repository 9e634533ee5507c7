/*
 * Opens the settings dialog over SettingsViewModel, optionally preselecting a section by its tab
 * header, and keeps the password box in sync by hand.
 */
using System.Windows;
using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Settings;

/// <summary>Ayarlar penceresi; <c>section</c> verilirse o başlıklı bölüm seçili açılır.</summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm = new();

    private SettingsWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // PasswordBox.Password cannot be bound, so it is copied in here and copied back in
        // PasswordChanged.
        ClientDbPasswordBox.Password = _vm.ClientDbPassword;
        // Lets the view model close the window.
        _vm.RequestClose += Close;
    }

    private void ClientDbPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.ClientDbPassword = ClientDbPasswordBox.Password;

    public static void Open(string? section = null)
    {
        var w = new SettingsWindow();
        var main = Application.Current?.MainWindow;
        if (main != null && main.IsLoaded) w.Owner = main;
        if (section != null)
            w.Sections.SelectedItem = w.Sections.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Header == section);
        w.ShowDialog();
    }
}
