/*
 * Runs one fleet heartbeat cycle and repeats it forever. PushAsync registers the install first
 * when no install key is stored, then builds the payload on a worker thread and posts it. On
 * success it stores the response in FleetResponseCache, writes the pulse fields to settings and
 * may cache ad images and open one ad on the UI dispatcher. RunStartupLoopAsync calls PushAsync
 * repeatedly and lengthens the wait after failures. Settings, client and payload come from
 * factories that run on every call, so changed settings apply from the next pulse. Registration
 * must finish before the client is rebuilt, because the default client factory reads the saved
 * credentials.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using CybeZa.WPF.Data; // EczaDbContext — bugünkü SaleCount için.
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Diagnostics;
using CybeZa.WPF.Views.Shell;
using Npgsql;

namespace CybeZa.WPF.Services.Fleet;

/// <summary>
/// Uydu nabzı akışı orkestratörü.
///
/// Bir nabız turu — <see cref="PushAsync()"/>:
///   1. WorkMode=="Client" → SkippedClientMode (terminal heartbeat yollamaz).
///   2. Kimlik: <see cref="FleetCredentialStore.TryLoad"/> yoksa ya da anahtar boşsa önce
///      <see cref="FleetApiClient.RegisterAsync"/> — gelen install_key kaydedilir.
///      Sunucu register'ı reddederse tur başarısız — sonraki turda yeniden dener.
///   3. Payload: FleetHeartbeatBuilder, arka thread'de hazırlanır.
///   4. Post: başarılı → ResponseCache + AppSettings pulse alanları
///      (LastPulseAt/FleetChannel/FleetRolloutPct/FleetHold) + AdConsent'li reklam gösterimi.
/// Hatalar hiçbir zaman dışarı sızmaz.
/// </summary>
internal sealed class FleetPulseService
{
    /// <summary>Uygulama katmanının kurduğu tek örnek.</summary>
    public static FleetPulseService? Current { get; set; }

    /// <summary>
    /// Base delay between pulses, and the starting backoff. With these two values a failure can
    /// double it only once: 4h, then 8h, then it stays at 8h.
    /// </summary>
    private static readonly TimeSpan PulseInterval = TimeSpan.FromHours(4);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(8);

    /// <summary>
    /// Factories rather than values, so every pulse reads fresh settings and a fresh client, and
    /// callers can inject their own.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly Func<FleetApiClient?> _clientFactory;
    private readonly Func<FleetHeartbeatReq> _payloadFactory;
    private readonly string _appDataDir;
    private readonly Action<AppSettings> _saveSettings;
    /// <summary>
    /// Both handlers may be null; they are passed as given to RegisterAsync and AdCache.
    /// </summary>
    private readonly HttpMessageHandler? _registerHandler;
    private readonly HttpMessageHandler? _adCacheHandler;
    /// <summary>
    /// One slot, so concurrent PushAsync calls run one at a time. A second caller then sees the
    /// credentials the first one saved instead of registering again.
    /// </summary>
    private readonly SemaphoreSlim _pushLock = new(1, 1);

    public FleetPulseService(
        Func<AppSettings> settings,
        Func<FleetApiClient?> clientFactory,
        Func<FleetHeartbeatReq> payloadFactory,
        string appDataDir,
        Action<AppSettings>? saveSettings = null,
        HttpMessageHandler? registerHandler = null,
        HttpMessageHandler? adCacheHandler = null)
    {
        _settings = settings;
        _clientFactory = clientFactory;
        _payloadFactory = payloadFactory;
        _appDataDir = appDataDir;
        // Without an injected saver, settings are persisted through SettingsService.Save.
        _saveSettings = saveSettings ?? SettingsService.Save;
        _registerHandler = registerHandler;
        _adCacheHandler = adCacheHandler;
    }

    /// <summary>Varsayılan örnek — ayarlar/istemci HER pulse'ta taze okunur.</summary>
    public static FleetPulseService CreateDefault() => new(
        settings: SettingsService.Load,
        clientFactory: () =>
        {
            // Returns null when fleet is disabled or no URL is set, which PushAsync reports as
            // NotConfigured. The TryLoad result is ignored, so the client gets whatever the out
            // parameters hold.
            var s = SettingsService.Load();
            if (!s.FleetEnabled || string.IsNullOrWhiteSpace(s.MobileSyncUrl)) return null;
            FleetCredentialStore.TryLoad(DbConfig.AppDataDir, out var id, out var key);
            return new FleetApiClient(s.MobileSyncUrl, id, key);
        },
        payloadFactory: () => BuildPayload(SettingsService.Load()),
        appDataDir: DbConfig.AppDataDir);

    // === PUSH (register → heartbeat) ===

    /// <summary>Tek nabız turu — herhangi bir hata Failed olarak döner,
    /// exception fırlatmaz; tekrar eden turlar <see cref="RunStartupLoopAsync"/>'te.</summary>
    public async Task<FleetPulseResult> PushAsync()
    {
        var settings = _settings();
        // Client mode is checked before the client factory and the lock, so terminals never wait
        // on the semaphore.
        if (settings.WorkMode == "Client")
            return new FleetPulseResult(FleetPulseStatus.SkippedClientMode);

        var client = _clientFactory();
        if (client is null)
            return new FleetPulseResult(FleetPulseStatus.NotConfigured);

        // Taken only after the cheap early returns. Every path inside the try releases it in
        // finally.
        await _pushLock.WaitAsync();
        try
        {
            // Kimlik yoksa ya da anahtar boşsa: önce register.
            if (!FleetCredentialStore.TryLoad(_appDataDir, out _, out var existingKey)
                || existingKey.Length == 0)
            {
                // A blank StoreName is sent as the same default name that SetupOffer.ShouldAsk
                // treats as unset. A blank Sector is sent as null.
                var regReq = new FleetRegisterReq(
                    BusinessName: string.IsNullOrWhiteSpace(settings.StoreName) ? "DraleNia" : settings.StoreName,
                    MachineHash: CrashReporter.MachineHash(Environment.MachineName, Environment.UserName),
                    AppVersion: UpdateService.CurrentVersion,
                    OsVersion: OsDescription(),
                    Sector: string.IsNullOrWhiteSpace(settings.Sector) ? null : settings.Sector);

                var (regOk, regResp, regError) = await FleetApiClient
                    .RegisterAsync(settings.MobileSyncUrl, regReq, _registerHandler);
                // Nothing is saved on failure, so the next pulse tries to register again.
                if (!regOk || regResp is null)
                    return new FleetPulseResult(FleetPulseStatus.Failed, regError);

                // The numeric InstallId is stored as a string next to the key.
                FleetCredentialStore.Save(_appDataDir, regResp.InstallId.ToString(), regResp.InstallKey);

                // The earlier client was built before any credentials existed, so it is rebuilt to
                // pick up the new id and key.
                client = _clientFactory(); // yeni kimliği okuyan örnek
                if (client is null)
                    return new FleetPulseResult(FleetPulseStatus.NotConfigured);
            }

            // Payload ayrı thread'de — UI DONMASIN.
            var payload = await Task.Run(_payloadFactory);

            // On failure, settings and cache stay untouched and the loop doubles its delay.
            var (ok, resp, error) = await client.HeartbeatAsync(payload);
            if (!ok || resp is null)
                return new FleetPulseResult(FleetPulseStatus.Failed, error);

            // The cache is updated before settings are saved. OnUpdated handlers run here, on this
            // thread, while the push lock is still held.
            FleetResponseCache.Current?.Store(resp);

            // Taze ayar — pulse alanları ve reklam kararı bu kopyadan.
            var s = _settings();
            // Captured before the clear below, so the frequency and daily cap check still counts
            // today's impressions.
            var gosterimler = s.AdImpressionsJson; // reklam kararı bildirilen gösterimlerle

            // AppSettings pulse alanları — reklamlardan önce yazılır: panonun kaydettiği gösterim silinmez.
            s.AdImpressionsJson = FleetHeartbeatBuilder.ClearTodaysAdImpressions(
                s.AdImpressionsJson, DateOnly.FromDateTime(DateTime.Now));
            // Round-trip "O" format with the local offset.
            s.LastPulseAt = DateTimeOffset.Now.ToString("O");
            // Channel, rollout percent and hold change only when the response carries Update;
            // otherwise the previous values stay.
            if (resp.Update is not null)
            {
                s.FleetChannel = resp.Update.Channel;
                s.FleetRolloutPct = resp.Update.RolloutPct;
                s.FleetHold = resp.Update.Hold;
            }
            // If saving throws, the outer catch turns the whole pulse into Failed, even though the
            // response is already cached.
            _saveSettings(s);

            // Reklam (AdConsent + AdsEnabled) — hata yutulur, çekirdek etkilenmez.
            try
            {
                // Both flags are required. The inner try keeps any ad error from changing the Ok
                // result.
                if (s.AdConsent && s.AdsEnabled)
                {
                    // Pano kartları da yerel görsel ister: cevaptaki tüm reklamların görseli iner.
                    var cache = new AdCache(Path.Combine(_appDataDir, "ads"), _adCacheHandler);
                    // A null Ads list counts as empty. Every ad's image is downloaded, not only
                    // the one that gets shown.
                    await cache.EnsureCachedAsync(resp.Ads ?? new List<FleetAd>());
                    // Lets the home view reload its ad cards once the images are on disk.
                    ViewModels.HomeViewModel.RefreshAdsBridge?.Invoke();
                    // Picks the first opening ad not yet shown this session whose counter still
                    // allows it; otherwise null.
                    var secilen = TazeReklamKarari.Gosterilecek(
                        resp.Ads ?? new List<FleetAd>(), AdWindow.OturumdaGosterilen, gosterimler,
                        DateOnly.FromDateTime(DateTime.Now));
                    if (secilen is not null)
                    {
                        var yol = cache.YerelYol(secilen);
                        // No local image path means no window is opened.
                        if (yol is not null)
                        {
                            // Fire-and-forget on the UI thread: PushAsync returns Ok without
                            // waiting for the window. Without an Application, nothing opens.
                            _ = Application.Current?.Dispatcher.InvokeAsync(() =>
                            {
                                try { AdWindow.Open(secilen, yol); }
                                catch { /* reklam penceresi patlamasın */ }
                            });
                        }
                    }
                }
            }
            catch { /* reklam patlamasın — çekirdek etkilenmez */ }

            return new FleetPulseResult(FleetPulseStatus.Ok);
        }
        catch (Exception ex)
        {
            // Any other exception becomes Failed, with its message as the error.
            return new FleetPulseResult(FleetPulseStatus.Failed, ex.Message);
        }
        finally
        {
            _pushLock.Release();
        }
    }

    /// <summary>Push turunun nabız loop'u: 4h aralık, hata → 2× backoff
    /// (üst sınır 8h) — ilk başarılı tur anında aralık 4h'e döner.</summary>
    public async Task RunStartupLoopAsync()
    {
        // The first push runs at once; the delay comes after each attempt.
        var backoff = PulseInterval;
        while (true)
        {
            try
            {
                var result = await PushAsync();
                // Example: Failed turns 4h into min(8h, 8h) = 8h; another Failed gives min(16h,
                // 8h) = 8h. Ok, NotConfigured and SkippedClientMode all reset the delay to 4h.
                backoff = result.Status == FleetPulseStatus.Failed
                    ? TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks))
                    : PulseInterval;
            }
            catch
            {
                // PushAsync zaten yutar — savunma derinliği.
            }

            await Task.Delay(backoff);
        }
    }

    // === Payload ===
    //
    // Sayımlar FleetHeartbeatBuilder'a girdi olarak geçirilir; Build içinde IO yapılmaz.
    private static FleetHeartbeatReq BuildPayload(AppSettings settings)
    {
        // Local date, used for both the sales count and the impression data.
        var today = DateOnly.FromDateTime(DateTime.Now);

        // The reported role comes from WorkModeGuard and also considers whether pgdata is
        // initialized. CountTerminals instead uses the raw WorkMode setting.
        var workMode = Cluster.WorkModeGuard.CurrentRole(
                settings.WorkMode,
                Cluster.WorkModeGuard.PgDataInitialized(DbConfig.AppDataDir))
            .ToString();

        var (lastBackupAt, lastBackupSizeBytes, lastBackupSizeParsed) = ResolveLastBackup(settings);

        // CountTerminals, TodaySalesCount, ResolveLastBackup, CrashQueueDepth, StartupMs and
        // ResolveShopId catch their own errors. A failing source yields 0 or null instead of
        // aborting the payload.
        var inputs = new FleetHeartbeatBuildInputs(
            AppVersion: UpdateService.CurrentVersion,
            OsVersion: OsDescription(),
            Role: workMode,
            TerminalsConnected: CountTerminals(settings.WorkMode),
            ShopId: ResolveShopId(),
            LastBackupAt: lastBackupAt,
            LastBackupBytes: lastBackupSizeBytes,
            LastBackupOk: lastBackupSizeParsed,
            Today: today,
            SalesCount: TodaySalesCount(today),
            StartupMs: StartupMs(),
            CrashQueueDepth: CrashQueueDepth(),
            AdImpressionsJson: settings.AdImpressionsJson,
            AnnouncementDismissedJson: settings.AnnouncementDismissedJson,
            Sector: string.IsNullOrWhiteSpace(settings.Sector) ? null : settings.Sector,
            BusinessName: string.IsNullOrWhiteSpace(settings.StoreName) ? "DraleNia" : settings.StoreName,
            MachineName: Environment.MachineName);

        return FleetHeartbeatBuilder.Build(inputs);
    }

    /// <summary>Bağlı terminal sayısı — Postgres'teki farklı istemci adresleri.
    /// Client modunda 0 yollanır.</summary>
    private static int CountTerminals(string workMode)
    {
        // Returns 0 without opening a database connection.
        if (workMode == "Client") return 0;
        try
        {
            using var conn = new NpgsqlConnection(DbConfig.ConnectionString);
            conn.Open();
            // Counts distinct remote addresses connected to the current database. Connections with
            // no client address, such as Unix socket connections, are not counted.
            using var cmd = new NpgsqlCommand(
                "SELECT count(DISTINCT client_addr) FROM pg_stat_activity " +
                "WHERE datname = current_database() AND client_addr IS NOT NULL", conn);
            object? result = cmd.ExecuteScalar();
            // count() returns a bigint, which arrives as long; any other result type gives 0.
            return result is long c ? (int)c : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Bugünkü SaleCount — DailyReportService EF (EczaDbContext) üzerinden
    /// okur. Hata → 0.</summary>
    private static int TodaySalesCount(DateOnly today)
    {
        try
        {
            // Builds a new DbContext through the factory and asks for the report by its yyyy-MM-dd
            // day key.
            var svc = new Services.Data.DailyReportService(() => new EczaDbContext());
            return svc.Get(today.ToString("yyyy-MM-dd")).SaleCount;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>lastBackupAt/lastBackupSizeBytes — yedek klasöründeki en yeni
    /// yedek zip'inin adından zaman damgası; zip yoksa LastBackupDate (gün
    /// granülü) fallback'i. Klasör okumada hata → boş.</summary>
    private static (DateTimeOffset? LastAt, long? SizeBytes, bool? SizeParsed) ResolveLastBackup(AppSettings settings)
    {
        try
        {
            var folder = Services.Backup.BackupPaths.ResolveFolder(settings.BackupFolder);
            if (Directory.Exists(folder))
            {
                // Skips pre-restore backups and zips whose name does not parse. Sorting uses the
                // timestamp parsed from the name, not the file time.
                var latest = Directory.EnumerateFiles(folder, "sytato-yedek-*.zip")
                    .Where(f => !Path.GetFileName(f).StartsWith("sytato-yedek-restore-oncesi-", StringComparison.Ordinal))
                    .Select(f => (File: f, Ok: Services.Backup.BackupService.TryTimestampUtcFromZipName(f, out var ts), At: ts))
                    .Where(x => x.Ok)
                    .OrderByDescending(x => x.At)
                    .FirstOrDefault();
                // With no match, FirstOrDefault returns the default tuple, whose File is null.
                if (latest.File is not null)
                {
                    // SizeParsed is true only on this path.
                    return (new DateTimeOffset(latest.At), new FileInfo(latest.File).Length, true);
                }
            }
        }
        catch
        {
            // A folder or file error returns all nulls and skips the settings fallback.
            return (null, null, null);
        }

        // Reached when the folder is missing or holds no matching zip. A yyyy-MM-dd value gives
        // midnight of that day with the local offset, and size and ok stay null.
        if (DateTime.TryParseExact(
                settings.LastBackupDate, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var backupDay))
        {
            return (new DateTimeOffset(backupDay), null, null);
        }
        return (null, null, null);
    }

    /// <summary>CrashReporter kuyruğundaki bekleyen rapor sayısı.</summary>
    private static int? CrashQueueDepth()
    {
        try
        {
            var reporter = CrashReporter.Current;
            // Null means no reporter exists; 0 means the queue folder does not exist.
            if (reporter is null) return null;
            return Directory.Exists(reporter.QueueDir)
                ? Directory.EnumerateFiles(reporter.QueueDir, "*.json").Count()
                : 0;
        }
        catch { return null; }
    }

    /// <summary>App.StartupClock'un son mark'ının saniyesi, milisaniyeye çevrilmiş.</summary>
    private static int? StartupMs()
    {
        try
        {
            var marks = App.StartupClock.Marks;
            if (marks.Count == 0) return null;
            // For example, 2.3457 seconds becomes 2345 ms, since the cast truncates.
            var lastSeconds = marks[marks.Count - 1].Seconds;
            return (int)(lastSeconds * 1000);
        }
        catch { return null; }
    }

    private static Guid? ResolveShopId()
    {
        try
        {
            // Null when the mobile credentials are missing or the stored shop id is not a GUID.
            if (MobileCredentialStore.TryLoad(DbConfig.AppDataDir, out var sid, out _)
                && Guid.TryParse(sid, out var gid))
                return gid;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The runtime's OS string, sent in both the register request and the heartbeat.
    /// </summary>
    private static string OsDescription() =>
        System.Runtime.InteropServices.RuntimeInformation.OSDescription;
}
