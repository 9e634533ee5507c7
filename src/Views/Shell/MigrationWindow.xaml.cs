/*
 * Offers to copy legacy SQLite data into PostgreSQL. Open analyzes the file first and shows the
 * dialog only if that succeeds. The migrate button runs the copy on a worker thread and treats any
 * failed table as an error. On full success it renames the SQLite file so the data is not offered
 * again. Skip records a settings flag instead.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using Microsoft.Data.Sqlite;

namespace CybeZa.WPF.Views.Shell;

/// <summary>
/// Eski SQLite verilerinin özetini gösterir ve PostgreSQL'e taşıma olanağı sunar.
/// Taşıma UI thread dışında çalışır (Task.Run). Hata olursa mesaj gösterilir ve
/// düğmeler yeniden etkinleşir.
/// </summary>
public partial class MigrationWindow : Window
{
    /// <summary>
    /// Both paths are fixed at construction and reused by the migration and by the rename.
    /// </summary>
    private readonly string _sqlitePath;
    private readonly string _connectionString;

    private MigrationWindow(string sqlitePath, string connectionString, MigrationPreview preview)
    {
        InitializeComponent();
        _sqlitePath = sqlitePath;
        _connectionString = connectionString;
        SummaryText.Text = $"Eski verileriniz bulundu ({preview.ProductCount} ürün, {preview.SaleCount} satış, " +
                           $"{preview.TotalRows} toplam kayıt) — PostgreSQL'e taşınsın mı?";
    }

    public static void Open(string sqlitePath, string connectionString)
    {
        MigrationPreview preview;
        try
        {
            preview = LegacyMigrator.Analyze(sqlitePath);
        }
        catch (System.Exception ex)
        {
            // If analysis throws, the user is warned and the method returns without showing the
            // dialog or setting MigrationDismissed.
            MessageBox.Show($"Eski veriler okunamadı, boş başlanacak:\n{ex.Message}",
                "DraleNia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var win = new MigrationWindow(sqlitePath, connectionString, preview);
        var main = Application.Current?.MainWindow;
        // Owner is set only to a main window that is loaded and is not this dialog; otherwise the
        // dialog centers on the screen.
        if (main != null && main != win && main.IsLoaded)
            win.Owner = main;
        else
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
    }

    private async void Migrate_Click(object sender, RoutedEventArgs e)
    {
        // Disabling both buttons prevents a second migration or a skip while the copy runs. The
        // catch block re-enables them.
        MigrateButton.IsEnabled = false;
        SkipButton.IsEnabled = false;
        ProgressText.Foreground = (Brush)FindResource("EzpTextAccentBrush");
        ProgressText.Text = "Taşınıyor, lütfen bekleyin...";
        ProgressText.Visibility = Visibility.Visible;

        try
        {
            var result = await System.Threading.Tasks.Task.Run(() =>
                LegacyMigrator.Migrate(_sqlitePath, _connectionString));

            // A partial result is turned into an exception so it goes through the same error
            // display. The rename is then skipped, leaving the file in place for another attempt.
            if (result.Failed.Count > 0)
                throw new InvalidOperationException(
                    $"{result.TotalRows} kayıt aktarıldı ama şu tablolar aktarılamadı: " + string.Join(", ", result.Failed));

            RenameMigratedFile();

            ProgressText.Text = $"✓ Taşındı — {result.TotalRows} kayıt aktarıldı.";
            // Short pause so the success message stays visible before the window closes.
            await System.Threading.Tasks.Task.Delay(1200);
            Close();
        }
        catch (System.Exception ex)
        {
            ProgressText.Foreground = (Brush)FindResource("EzpDestructiveBrush");
            ProgressText.Text = "✗ Taşıma başarısız: " + ex.Message;
            MigrateButton.IsEnabled = true;
            SkipButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Migrasyon başarılı olduğunda sqlite dosyasına ".gocedildi" son ekini ekler,
    /// böylece bir sonraki açılışta tekrar taşınmaya çalışılmaz. Dosya yedek olarak
    /// kalsın diye silinmez. Önce bağlantı havuzu temizlenerek dosya kilidi bırakılır.
    /// </summary>
    private void RenameMigratedFile()
    {
        try
        {
            SqliteConnection.ClearAllPools();
            var closedPath = _sqlitePath + ".gocedildi";
            // File.Move fails if the target already exists, so a leftover file from an earlier
            // rename is removed first.
            if (File.Exists(closedPath)) File.Delete(closedPath);
            File.Move(_sqlitePath, closedPath);
        }
        catch { /* en kötü ihtimalle dosya kalır — zarar yok */ }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Only Skip records the dismissal; after a successful migration the rename serves that
        // purpose instead.
        var s = SettingsService.Load();
        s.MigrationDismissed = true;
        SettingsService.Save(s);
        Close();
    }
}
