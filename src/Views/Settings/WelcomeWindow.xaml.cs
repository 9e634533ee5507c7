/*
 * Shows the welcome dialog modally and, when the user opts out, turns the welcome screen off in
 * settings.
 */
using System.Windows;
using CybeZa.WPF.Services;

namespace CybeZa.WPF.Views.Settings;

/// <summary>Açılışta gösterilen Hoş Geldin sayfası; "bir daha gösterme" seçilirse ayar kapanır.</summary>
public partial class WelcomeWindow : Window
{
    private WelcomeWindow()
    {
        InitializeComponent();
    }

    public static void Open()
    {
        var w = new WelcomeWindow();
        var main = Application.Current?.MainWindow;
        if (main != null && main.IsLoaded) w.Owner = main;
        w.ShowDialog();
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so only an explicit true counts; an indeterminate box
        // counts as unchecked.
        if (DontShowAgain.IsChecked == true)
        {
            var s = SettingsService.Load();
            s.ShowWelcomeScreen = false;
            SettingsService.Save(s);
        }
        Close();
    }
}
