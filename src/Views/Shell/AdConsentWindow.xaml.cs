/*
 * Shows a modal prompt asking for consent to commercial messages and stores the answer in the
 * settings. Open blocks on ShowDialog, and each button saves its choice before closing the window.
 */
using System.Windows;
using CybeZa.WPF.Services;

namespace CybeZa.WPF.Views.Shell;

/// <summary>
/// İlk açılışta gösterilen ticari ileti (reklam) izin formu.
/// Her aciliste tekrar sorulmaz — sonuc ayarlara yazilir.
/// </summary>
public partial class AdConsentWindow : Window
{
    /// <summary>
    /// The constructor is private, so the window can only be created and shown through Open.
    /// </summary>
    private AdConsentWindow()
    {
        InitializeComponent();
    }

    public static void Open()
    {
        var win = new AdConsentWindow();
        var main = Application.Current?.MainWindow;
        // The main window becomes the owner only once it has loaded; otherwise the dialog opens
        // without an owner.
        if (main != null && main.IsLoaded)
            win.Owner = main;
        win.ShowDialog();
    }

    /// <summary>
    /// Loads the whole settings object, changes it and saves it back. AdConsentAsked becomes true
    /// on both accept and decline, so either answer counts as having asked.
    /// </summary>
    private static void SaveConsent(bool consent)
    {
        var s = SettingsService.Load();
        s.AdConsent = consent;
        s.AdConsentAsked = true;
        SettingsService.Save(s);
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        SaveConsent(true);
        Close();
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        SaveConsent(false);
        Close();
    }
}
