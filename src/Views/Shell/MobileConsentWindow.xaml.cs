using System.Windows;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Mobile;

namespace CybeZa.WPF.Views.Shell;

/// <summary>
/// MELSAVIA Mobil satış detayı onayı. Detay aktarımı yalnızca AÇIK ONAY ile yapılır;
/// kullanıcının kararı ve sorulduğu bilgisi ayarlara kaydedilir.
/// </summary>
public partial class MobileConsentWindow : Window
{
    private MobileConsentWindow()
    {
        InitializeComponent();
    }

    public static void Open()
    {
        var w = new MobileConsentWindow();
        var main = Application.Current?.MainWindow;
        // WPF rejects an owner window that has not been shown, so ownership is set only once the
        // main window has loaded.
        if (main != null && main.IsLoaded) w.Owner = main;
        w.ShowDialog();
    }

    /// <summary>
    /// Marks the question as asked for either answer. Closing without a button saves nothing.
    /// </summary>
    private static void SaveConsent(bool consent)
    {
        var s = SettingsService.Load();
        s.MobileDetailConsent = consent;
        s.MobileDetailAsked = true;
        SettingsService.Save(s);
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        SaveConsent(true);
        Close();
        // Onay verildi, gönderim beklemeden hemen başlatılır.
        MobileSyncService.Current?.PushAsync();
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        SaveConsent(false);
        Close();
    }
}
