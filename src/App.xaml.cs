/*
 * Runs the application's startup sequence: it installs crash reporting, fixes Turkish formatting,
 * and gates entry behind the usage agreement and login windows, while OnExplicitShutdown keeps the
 * app alive with no main window. Once the user is through, it initializes the database in a retry
 * loop and optionally runs a copy from an old data file. It then switches to OnMainWindowClose and
 * shows MainWindow. After the window is up, it starts the host signal and a once-a-day background
 * backup that writes its outcome back to settings. OnExit and OnSessionEnding stop what startup
 * began: the host signal, the backup tools and the local database server.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using CybeZa.WPF.Controls;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Backup;
using CybeZa.WPF.Services.Cluster;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Diagnostics;
using CybeZa.WPF.Services.Legal;
using CybeZa.WPF.Views.Shell;
using CybeZa.WPF.Views.Users;

namespace CybeZa.WPF;

public partial class App : Application
{
    /// <summary>
    /// Shared startup stopwatch: this class adds marks during startup, and MainWindow adds the last
    /// mark and calls FinishAsync on its first render.
    /// </summary>
    internal static readonly
        Services.Diagnostics.StartupTimer StartupClock = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Çökme raporlayıcı EN ÖNCE kurulur: bundan sonraki tüm istisnalar
        // (açılış dâhil) yakalanır.
        CrashReporter.Install(this);

        // Tarih/para/sayı biçimi ve arayüz dili Windows dilinden bağımsız Türkçe.
        var tr = new CultureInfo("tr-TR");
        // The Default* properties cover threads created later, such as the backup Task.Run, while
        // the CurrentThread pair covers the UI thread, which already exists.
        CultureInfo.DefaultThreadCurrentCulture = tr;
        CultureInfo.DefaultThreadCurrentUICulture = tr;
        Thread.CurrentThread.CurrentCulture = tr;
        Thread.CurrentThread.CurrentUICulture = tr;
        // This makes WPF bindings format dates and numbers in Turkish instead of en-US; calling
        // OverrideMetadata again for the same type throws, so it runs once here.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(tr.IetfLanguageTag)));

        ThemeService.Initialize();
        TextBoxHint.Register();

        // Açılış pencereleri (sözleşme, giriş) kapanınca uygulama kapanmasın.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        string appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelmeDex");
        // Set before anything else reads it; OnSessionEnding and MainWindow's ad cache also take
        // their root folder from here.
        DbConfig.AppDataDir = appDataDir;
        var startupSettings = SettingsService.Load();

        // Kullanım sözleşmesi: yeni sürüm sessizce yükseltilemiyorsa onay istenir.
        if (LegalText.NeedsAcceptance(startupSettings.EulaAcceptedVersion))
        {
            // A silent upgrade skips the window but still records the current version. Otherwise
            // the window must return true, or the app shuts down before login.
            if (!LegalText.CanSilentlyUpgrade(startupSettings.EulaAcceptedVersion)
                && !EulaWindow.Open())
            {
                // An explicit Shutdown is required here because OnExplicitShutdown means closing
                // the last window does not end the process.
                Shutdown();
                return;
            }
            startupSettings.EulaAcceptedVersion = LegalText.CurrentVersion;
            SettingsService.Save(startupSettings);
        }

        StartupClock.Mark("eula");
        StartupClock.Mark("login-goster");
        if (!LoginWindow.Open())
        {
            Shutdown();
            return;
        }
        StartupClock.Mark("pg-hazir");

        var crashReporter = CrashReporter.Current;
        // The crash queue is flushed in the background and the task is discarded, so a slow upload
        // never delays startup.
        if (crashReporter != null) _ = Task.Run(crashReporter.FlushQueueAsync);

        string connection = Data.DbConfig.ConnectionString;

        AppSettings settings = SettingsService.Load();
        string dbPath = Path.Combine(appDataDir, "pelmedex.db"); // eski veri dosyası (taşıma adayı)
        // The old file only counts when this is not a Client terminal and the user hasn't
        // dismissed the migration.
        bool migrationCandidate = settings.WorkMode != "Client"
            && !settings.MigrationDismissed
            && File.Exists(dbPath);

        // Bağlantı koparsa (ör. terminalde ana kasa kapandı): Tekrar Dene / Ayarlar / Çıkış.
        while (true)
        {
            // Initialize gets false as its second argument while migration is pending, and
            // EnsureSeeded then runs after the migration step instead. The loop exits only by
            // break on success or return on Exit; any other exception type escapes to the crash
            // reporter.
            try { DbInitializer.Initialize(connection, !migrationCandidate, false); break; }
            catch (Exception ex) when (ex is Npgsql.NpgsqlException or TimeoutException)
            {
                var choice = ConnectionErrorWindow.Show("Veritabanına bağlanılamadı:\n" + ex.Message);
                if (choice == ConnectionErrorWindow.Choice.Exit) { Shutdown(); return; }
                if (choice == ConnectionErrorWindow.Choice.Settings)
                {
                    Views.Settings.SettingsWindow.Open(null);
                    // Ayarlarda düzeltilen ana kasa adresi ve parolası yeni denemede kullanılır.
                    var s = SettingsService.Load();
                    // Only in Client mode with a stored password is the connection string rebuilt;
                    // otherwise Retry and Settings both try the same string again.
                    if (s.WorkMode == "Client" && PgCredentialStore.TryLoadClientPassword(appDataDir, out var pwd))
                        connection = PgServerManager.BuildConnectionString(s.ClientHostAddress, ViewModels.SettingsViewModel.PgPort, "sytato", pwd, "pelmedex");
                }
            }
        }
        StartupClock.Mark("sema");

        if (migrationCandidate)
        {
            // The copy window opens only if the product table is empty; EnsureSeeded runs in
            // either case.
            using (var ctx = new EczaDbContext(connection))
            {
                // Eski kurulum bulundu ve tablolar boş → veriyi kopyalama akışı.
                if (!ctx.Products.Any())
                {
                    MigrationWindow.Open(dbPath, connection);
                }
            }
            DbInitializer.EnsureSeeded(connection);
        }

        // Açılış adımları bitti: MainWindow kapanınca uygulama kapanır.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // Times MainWindow construction alone, and records it as a sub-mark under "anaekran".
        var xamlTimer = Stopwatch.StartNew();
        var window = new MainWindow();
        StartupClock.MarkSub("anaekran", "xaml", xamlTimer.Elapsed.TotalSeconds);
        // Assigned before Show so that OnMainWindowClose applies to this window.
        MainWindow = window;
        window.Show();

        // Ayar dosyası bozuksa Load varsayılanla açtı ve not bıraktı: görünür uyarı.
        string? note = SettingsService.LoadFailureNote;
        if (note != null)
            MessageBox.Show(note, "Ayar Dosyası Sorunu",
                MessageBoxButton.OK, MessageBoxImage.Warning);

        // The host signal runs only outside Client mode, and OnExit stops it.
        if (settings.WorkMode != "Client")
            HostPresenceService.StartHostBeat(connection, UpdateService.CurrentVersion);

        // Otomatik yedekleme: günde bir kez, açılışı geciktirmeden arka planda.
        AppSettings backupSettings = SettingsService.Load();
        // Local date in "yyyy-MM-dd" form, compared as text with LastBackupDate, so the first
        // start on each calendar day triggers a backup.
        string backupDate = DateTime.Now.ToString("yyyy-MM-dd");
        if (backupSettings.WorkMode != "Client"
            && backupSettings.LastBackupDate != backupDate)
        {
            _ = Task.Run(async () =>
            {
                var result = await BackupService.CreateBackupAsync(
                    BackupPaths.ResolveFolder(backupSettings.BackupFolder), 15);
                // Settings are reloaded after the backup so the save writes the file's current
                // contents plus these two fields, not the startup snapshot.
                var s = SettingsService.Load();
                if (result.Ok)
                {
                    // The date is recorded only on success; on failure it stays old, so the next
                    // start retries.
                    s.LastBackupDate = backupDate;
                    s.LastBackupError = "";
                }
                else
                {
                    s.LastBackupError = result.Error ?? "Bilinmeyen yedekleme hatası.";
                }
                SettingsService.Save(s);
            });
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Ana kimlik sinyali durdurulur; yarım kalan yedekleme/geri alma araçları
        // programdan sonra çalışmaya devam etmesin.
        HostPresenceService.StopHostBeat();
        // Also stops any backup or restore tool processes still running.
        BackupService.KillActiveTools();
        base.OnExit(e);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Windows oturumu kapanırken OnExit çalışmayabilir: yerel PG hızlıca durdurulur.
        base.OnSessionEnding(e);
        try
        {
            string? appDataRoot = DbConfig.AppDataDir;
            // If startup never set the data folder, there is nothing to stop.
            if (string.IsNullOrEmpty(appDataRoot))
            {
                return;
            }
            string pgData = Path.Combine(appDataRoot, "pgdata");
            AppSettings sessionSettings = SettingsService.Load();
            // PG_VERSION exists in every initialized PostgreSQL data directory, so it serves as
            // the check that a local cluster is present.
            bool pgDataPresent = File.Exists(Path.Combine(pgData, "PG_VERSION"));
            bool servicePresent = PgServiceManager.IsRegistered();
            if (PgServerManager.ShouldStopOnSessionEnding(
                    sessionSettings.WorkMode, pgDataPresent, servicePresent))
            {
                PgServerManager.TryStopFast(pgData, "Oturum kapanisi");
            }
        }
        catch
        {
            // Yüklü PG/pg_ctl yok (eski kurulum/geliştirme) — sessizce geç
        }
    }
}
