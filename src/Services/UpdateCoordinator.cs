/*
 * Coordinates the app's update check, download and deferred install, and exposes the progress as
 * observable properties for the UI. RunAsync drives a phase sequence. An empty URL disables
 * updates. A copy that is not installed only probes the server version. Otherwise it checks for a
 * release, consults the fleet rollout policy, downloads under a stall watchdog and schedules the
 * install for after exit. Every library, network and settings call goes through a replaceable
 * delegate. ApplyNow depends on the manager and pending release left behind by an earlier run.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Diagnostics;
using CybeZa.WPF.Services.Fleet;
using Velopack;
using Velopack.Locators;

namespace CybeZa.WPF.Services;

/// <summary>
/// Uygulama güncellemesini (Velopack) yöneten servis: sunucuyu denetler,
/// güncellemeyi indirir ve uygulama kapanınca kurulmasını sağlar.
/// </summary>
public partial class UpdateCoordinator : ObservableObject
{
    /// <summary>
    /// Holds the most recently constructed instance, because each constructor call overwrites it.
    /// </summary>
    public static UpdateCoordinator? Current { get; private set; }

    public UpdateCoordinator(string updateUrl)
    {
        _updateUrl = updateUrl;
        Current = this;
    }

    /// <summary>
    /// Takes effect on the next RunAsync, which reads _updateUrl at its start and builds a fresh
    /// manager from it.
    /// </summary>
    public void SetUpdateUrl(string updateUrl) => _updateUrl = updateUrl;
    [ObservableProperty] private UpdatePhase _phase;
    [ObservableProperty] private int _progressPercent;
    [ObservableProperty] private string? _newVersion;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _startupCheckFailed;

    private string _updateUrl;
    private UpdateManager? _manager;
    /// <summary>
    /// Assigned as soon as a release is found, before the policy check and the download. ApplyNow
    /// only tests it for null.
    /// </summary>
    private VelopackAsset? _pendingUpdate;

    /// <summary>Filo politikası kaynağı (testler için değiştirilebilir).</summary>
    internal Func<FleetUpdateInstruction>? PolicySource { get; set; }

    /// <summary>Kurulum anahtarı kaynağı (testler için değiştirilebilir).</summary>
    internal Func<string>? InstallationHashSource { get; set; }

    /// <summary>
    /// These delegates wrap each UpdateManager call, and their defaults call the Velopack library
    /// directly.
    /// </summary>
    internal Func<string, UpdateManager> ManagerFactory { get; set; } =
        url => new UpdateManager(url);

    internal Func<UpdateManager, bool> InstalledCheck { get; set; } =
        manager => manager.IsInstalled;

    internal Func<UpdateManager, Task<UpdateInfo?>> CheckForUpdates { get; set; } =
        manager => manager.CheckForUpdatesAsync();

    internal Func<UpdateManager, UpdateInfo, Action<int>, CancellationToken, Task> DownloadUpdates
    {
        get;
        set;
    } = (manager, updateInfo, progress, token) => manager.DownloadUpdatesAsync(updateInfo, progress, token);

    /// <summary>Bu süre boyunca ilerleme gelmezse indirme iptal edilir.</summary>
    internal int DownloadMaxWaitMilliseconds { get; set; } = 90000;

    /// <summary>
    /// Installs silently once the process exits and does not relaunch the app.
    /// </summary>
    internal Action<UpdateManager, VelopackAsset> WaitExitThenApply { get; set; } =
        (manager, update) => manager.WaitExitThenApplyUpdates(update, silent: true, restart: false);

    internal Action<UpdateManager, VelopackAsset> ApplyAndRestart { get; set; } =
        (manager, update) => manager.ApplyUpdatesAndRestart(update);

    internal Func<string, Task<(bool ok, string? version, string? error)>> ProbeSource
        { get; set; } = url => new UpdateSourceTester(null).ProbeAsync(url);

    internal Func<string> CurrentVersionSource { get; set; } = () => UpdateService.CurrentVersion;

    /// <summary>
    /// Progress callbacks may arrive on a background thread, so the value is marshalled to the WPF
    /// dispatcher to raise change notifications on the UI thread. Without an Application object,
    /// the value is set directly.
    /// </summary>
    private void SetProgress(int percent)
    {
        if (Application.Current?.Dispatcher is { } d && !d.CheckAccess())
            d.Invoke(() => ProgressPercent = percent);
        else
            ProgressPercent = percent;
    }

    public async Task RunStartupFlowAsync() => await RunAsync(startupMode: true);

    /// <summary>Güncellemeleri Ayarlar sekmesinden elle denetleme (doğrudan hata
    /// gösterilir).</summary>
    public Task CheckNowAsync() => RunAsync(startupMode: false);

    /// <summary>
    /// Filo politikasının bu kuruluma güncelleme izni verip vermediğini sınar.
    /// </summary>
    private bool PolicyAllows()
    {
        try
        {
            FleetUpdateInstruction policy =
                (PolicySource ?? ReadPolicy)();

            // A null policy places no fleet restriction on this installation.
            if (policy is null)
                return true;

            _ = policy.Channel; // okunur kalması için
            // The decision is delegated to RolloutGate.IzinVar, using the installation key, the
            // rollout percentage and the hold flag.
            return RolloutGate.IzinVar(
                InstallationHashSource?.Invoke() ?? InstallationHash(),
                policy.RolloutPct,
                policy.Hold);
        }
        catch
        {
            // Politika okunamadı: güncellemeye izin verilir.
            return true;
        }
    }

    private static FleetUpdateInstruction ReadPolicy()
    {
        AppSettings settings = SettingsService.Load();
        return new FleetUpdateInstruction(
            settings.FleetChannel,
            settings.FleetRolloutPct,
            settings.FleetHold);
    }

    /// <summary>
    /// Prefers the stored fleet installation id when the app-data directory is set and a non-empty
    /// id loads. Otherwise it falls back to a hash of the machine and user names.
    /// </summary>
    private static string InstallationHash()
    {
        string dir = DbConfig.AppDataDir;
        if (!string.IsNullOrEmpty(dir)
            && FleetCredentialStore.TryLoad(dir, out string installId, out string _)
            && installId.Length > 0)
            return installId;

        return CrashReporter.MachineHash(Environment.MachineName, Environment.UserName);
    }

    /// <summary>
    /// İndirilmiş güncellemeyi şimdi kurup uygulamayı yeniden başlatır.
    /// </summary>
    public void ApplyNow()
    {
        // Nothing has been downloaded yet, so there is nothing to apply.
        if (_pendingUpdate == null) return;
        try
        {
            // RunAsync assigns _pendingUpdate only after _manager, so the manager is present here.
            ApplyAndRestart(_manager!, _pendingUpdate);
        }
        catch (Exception ex)
        {
            Error = UpdateSourceTester.RootMessage(ex);
            Phase = UpdatePhase.Failed;
        }
    }

    /// <summary>
    /// Only compares versions and never downloads anything.
    /// </summary>
    private async Task ProbeSourceAsync()
    {
        (bool ok, string? version, string? error) = await ProbeSource(_updateUrl).ConfigureAwait(true);

        if (!ok)
        {
            Error = error;
            Phase = UpdatePhase.Failed;
            return;
        }

        string current = CurrentVersionSource();

        // Strips prerelease and build suffixes before comparing. For example, server
        // "1.4.0-beta+abc" becomes 1.4.0 and installed "1.3.2" becomes 1.3.2, which gives
        // NewerOnServer. A missing server version becomes "0.0.0", and an unparseable value on
        // either side falls through to UpToDate.
        if (Version.TryParse((version ?? "0.0.0").Split('-', '+')[0], out Version? server)
            && Version.TryParse(current.Split('-', '+')[0], out Version? installed)
            && server > installed)
        {
            NewVersion = version;
            Phase = UpdatePhase.NewerOnServer;
            return;
        }

        Phase = UpdatePhase.UpToDate;
    }

    /// <summary>
    /// startupMode only decides whether a failure also sets StartupCheckFailed.
    /// </summary>
    private async Task RunAsync(bool startupMode)
    {
        // Cleared on every run so that an earlier startup failure does not linger after a manual
        // check.
        StartupCheckFailed = false;

        if (string.IsNullOrWhiteSpace(_updateUrl))
        {
            Phase = UpdatePhase.Disabled;
            return;
        }

        Phase = UpdatePhase.Checking;
        Error = null;

        try
        {
            _manager = ManagerFactory(_updateUrl);

            if (!InstalledCheck(_manager))
            {
                // Kurulu değil: yalnızca sunucudaki sürüm sınanır.
                await ProbeSourceAsync();
                return;
            }

            // Null means the server has no newer release.
            UpdateInfo? updateInfo = await CheckForUpdates(_manager);

            if (updateInfo is null)
            {
                Phase = UpdatePhase.UpToDate;
                return;
            }

            _pendingUpdate = updateInfo.TargetFullRelease;
            NewVersion = _pendingUpdate.Version.ToString();

            // A policy refusal is reported as UpToDate, although NewVersion already holds the
            // version that was found.
            if (!PolicyAllows())
            {
                Phase = UpdatePhase.UpToDate;
                return;
            }

            Phase = UpdatePhase.Downloading;
            ProgressPercent = 0;

            // Its token is the only way the watchdog can cancel the download.
            var watchdogCts =
                new CancellationTokenSource();

            try
            {
                // Records when the last progress callback arrived. The callback thread writes it
                // and the polling loop reads it, hence the Volatile access.
                long lastCallback =
                    Environment.TickCount64;

                Task download =
                    DownloadUpdates(_manager, updateInfo, percent =>
                    {
                        Volatile.Write(
                            ref lastCallback,
                            Environment.TickCount64);

                        SetProgress(percent);
                    }, watchdogCts.Token);

                // The poll interval is a quarter of the stall limit, clamped to 50–1000 ms. With
                // the default of 90000, a quarter is 22500, which clamps to 1000 ms.
                int step =
                    Math.Clamp(DownloadMaxWaitMilliseconds / 4, 50, 1000);

                while (!(await Task.WhenAny(
                        download,
                        Task.Delay(step))
                    .ConfigureAwait(true) == download))
                {
                    // The stall is measured from the last progress callback rather than from the
                    // start, so a slow download that keeps reporting is not cancelled.
                    if (Environment.TickCount64
                        - Volatile.Read(ref lastCallback)
                        > DownloadMaxWaitMilliseconds)
                    {
                        watchdogCts.Cancel();

                        try
                        {
                            // Awaiting the cancelled task observes its exception before the stall
                            // error is raised.
                            await download.ConfigureAwait(true);
                        }
                        catch
                        {
                            // İptal ürettiği beklenen istisna yutulur.
                        }

                        throw new DownloadStalledException(
                            "Güncelleme indirmesi zamanında tamamlanmadı, iptal edildi.");
                    }
                }

                // Rethrows any download failure into the outer catch.
                await download.ConfigureAwait(true);
            }
            finally
            {
                watchdogCts.Dispose();
            }

            // Reached only after a complete download. ApplyNow can still install immediately
            // instead of waiting for exit.
            WaitExitThenApply(_manager, _pendingUpdate);
            Phase = UpdatePhase.ReadyToApply;
        }
        catch (Exception ex)
        {
            // A stall message is shown as written, while other exceptions are reduced through
            // RootMessage.
            Error = ex is DownloadStalledException ? ex.Message : UpdateSourceTester.RootMessage(ex);
            Phase = UpdatePhase.Failed;

            // Başlangıçtaki otomatik denetim başarısız olduysa görünür kalsın.
            if (startupMode) StartupCheckFailed = true;
        }
    }

    /// <summary>
    /// A private marker type that lets the catch recognise a watchdog timeout.
    /// </summary>
    private sealed class DownloadStalledException : Exception
    {
        public DownloadStalledException(string message) : base(message)
        {
        }
    }
}
