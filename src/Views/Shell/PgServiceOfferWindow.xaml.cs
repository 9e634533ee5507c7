/*
 * Modal offer to register the local PostgreSQL data directory as a Windows service. Install runs
 * the registration on a worker thread while _busy blocks closing. Dismiss stores a settings flag.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Views.Shell;

/// <summary>
/// PostgreSQL veritabanını Windows servisi olarak kurmayı önerir; böylece veritabanı
/// Windows ile birlikte başlar. Kurulum sürerken pencere kapatılamaz.
/// </summary>
public partial class PgServiceOfferWindow : Window
{
    /// <summary>
    /// True only while the install task runs; OnClosing reads it to cancel every close attempt.
    /// </summary>
    private bool _busy;

    private PgServiceOfferWindow()
    {
        InitializeComponent();
    }

    public static void Open()
    {
        var w = new PgServiceOfferWindow();
        var main = System.Windows.Application.Current?.MainWindow;
        if (main != null && main.IsLoaded) w.Owner = main;
        w.ShowDialog();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_busy) e.Cancel = true;   // kurulum sırasında kapatılamaz
        base.OnClosing(e);
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        var s = SettingsService.Load();
        s.PgServiceOfferDismissed = true;
        SettingsService.Save(s);
        Close();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        _busy = true;
        InstallButton.IsEnabled = false;
        DismissButton.IsEnabled = false;
        StatusText.Text = "Servis kuruluyor — Yönetici onayı penceresi çıkabilir…";
        StatusText.Visibility = Visibility.Visible;
        BusyBar.Visibility = Visibility.Visible;

        var dataDir = Path.Combine(DbConfig.AppDataDir, "pgdata");
        // Runs off the UI thread because the call can wait on an administrator prompt. The port is
        // taken from SettingsViewModel.
        bool ok = await System.Threading.Tasks.Task.Run(() =>
            PgServerManager.TryAdoptService(dataDir, ViewModels.SettingsViewModel.PgPort));
        _busy = false;
        BusyBar.Visibility = Visibility.Collapsed;
        DismissButton.IsEnabled = true;

        if (ok)
        {
            StatusText.Text = "✓ Kuruldu — veritabanı artık Windows ile birlikte başlar.";
            InstallButton.Visibility = Visibility.Collapsed;
            DismissButton.Content = "Kapat";
        }
        else
        {
            StatusText.Text = "✗ Kurulamadı (yönetici onayı reddedilmiş olabilir) — program eskisi gibi çalışmaya devam eder. Daha sonra Ayarlar → İstemci Erişimi'nden kurabilirsiniz.";
            // Only the install button is re-enabled here, for a retry. The dismiss button was
            // already re-enabled above for both outcomes.
            InstallButton.IsEnabled = true;
        }
    }
}
