using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Services.Diagnostics;

/// <summary>
/// Gömülü çökme raporlayıcı. Yakalanmayan istisnalar günlük dosyasına yazılır,
/// JSON zarfı <c>queue\</c> dizinine kaydedilir ve hata ucuna gönderilmeye çalışılır;
/// başarılı gönderimde kuyruk dosyası silinir. Makine adı/kullanıcı adı yalnız
/// SHA-256 özetinin ilk 12 hex hanesi olarak gönderilir.
/// </summary>
public sealed class CrashReporter
{
    /// <summary>Lisans bilgisi bulunduğunda kullanılan hata ucu.</summary>
    public const string EndpointUrl = "https://reports.example/hata.php";

    /// <summary>Varsayılan telemetri ucu.</summary>
    public const string TelemetryEndpointUrl = "https://api.reports.example/v1/telemetry/errors";

    /// <summary>Loga ve zarfa yazılacak stack izi üst sınırı.</summary>
    private const int LogStackCapChars = 6000;

    /// <summary>Kuyrukta bekleyebilecek dosya üst sınırı.</summary>
    private const int QueueMaxPending = 50;

    /// <summary>
    /// Compared against the date in the file name, not the file timestamps.
    /// </summary>
    private const int LogRetentionDays = 30;

    internal const string RecoverableErrorMessage =
        "Beklenmeyen bir hata oluştu — rapor kaydedildi ve geliştiriciye iletilecek.\n\nProgramı kullanmaya devam edebilirsiniz.";

    internal const string EarlyOpenCrashMessage =
        "Programın açılışında beklenmeyen bir hata oluştu — rapor kaydedildi ve geliştiriciye iletilecek.\n\nProgram kapatılacak; sorun sürerse programı yeniden başlatmayı deneyin.";

    /// <summary><see cref="Install"/> ile kurulan raporlayıcı.</summary>
    public static CrashReporter? Current { get; private set; }

    /// <summary>Çökme günlüklerinin dizini.</summary>
    private readonly string logDir;

    /// <summary>null → varsayılan <see cref="HttpClient"/>; testler için sabit handler.</summary>
    private readonly HttpMessageHandler? httpHandler;

    /// <summary>Lisans bilgisinin okunduğu uygulama veri dizini.</summary>
    private readonly string? envelopeDataDir;

    public CrashReporter(string logDir, HttpMessageHandler? handler = null, string? appDataDir = null)
    {
        this.logDir = logDir;
        this.httpHandler = handler;
        this.envelopeDataDir = appDataDir;
    }

    /// <summary>Bekleyen zarfların dizini.</summary>
    public string QueueDir => Path.Combine(logDir, "queue");

    /// <summary>
    /// Raporlayıcıyı kurar: <c>%AppData%</c> altındaki <c>crash-logs\</c> dizinini kullanır,
    /// eski günlükleri temizler ve üç istisna olayına bağlanır.
    /// </summary>
    /// <param name="app">WPF uygulaması (handler kaydı için).</param>
    public static void Install(Application app)
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelmeDex");
        var reporter = new CrashReporter(Path.Combine(appData, "crash-logs"), appDataDir: appData);
        Current = reporter;
        // Cleanup failures are swallowed so the handlers below still get attached.
        try { reporter.CleanOldLogs(DateTime.Now); } catch { }
        app.DispatcherUnhandledException += (_, e) =>
        {
            reporter.Report(e.Exception, "app.DispatcherUnhandledException");
            e.Handled = true; // sonsuz “hata → rapor → hata” döngüsünü önle
            // Görünür pencere yoksa hata açılışta oluşmuştur: uyar ve kapat.
            var visibleWindow = app.Windows.OfType<Window>().Any(w => w.IsVisible);
            if (visibleWindow)
            {
                MessageBox.Show(
                    RecoverableErrorMessage,
                    Branding.ProductName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(
                    EarlyOpenCrashMessage,
                    Branding.ProductName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Exit code 1 marks the abnormal shutdown.
                app.Shutdown(1);
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Non-Exception objects are not reported. With directSend false the report is only
            // logged and queued, and FlushQueueAsync sends it later.
            if (e.ExceptionObject is Exception ex) reporter.Report(ex, "app.UnhandledException", directSend: false);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            reporter.Report(e.Exception, "app.UnobservedTaskException", directSend: false);
            // Marks the exception observed so the runtime's unobserved-task policy does not
            // escalate it.
            e.SetObserved();
        };
    }

    public void Report(Exception ex, string source, bool directSend = true)
    {
        // The task is not awaited. Logging and enqueueing run before ReportAsync's first await, so
        // they finish before this returns.
        ReportAsync(ex, source, directSend);
    }

    /// <summary>
    /// Asenkron raporlama: günlüğe yazar, zarfı kuyruğa koyar ve <paramref name="directSend"/>
    /// ise göndermeyi dener. Tüm istisnalar yutulur; raporlayıcı uygulamayı çökertmez.
    /// </summary>
    public async Task ReportAsync(Exception ex, string source, bool directSend = true)
    {
        try
        {
            var now = DateTime.Now;
            var mode = CurrentWorkMode();
            LogException(now, mode, ex);
            var payload = BuildPayloadJson(
                UpdateService.CurrentVersion, MachineHash(Environment.MachineName, Environment.UserName),
                mode, ex.GetType().FullName ?? "Exception", ex.Message, ex.ToString(), now);
            try
            {
                // The envelope is queued before sending, so a failed send leaves it on disk for
                // FlushQueueAsync.
                var queuedFile = Enqueue(payload);
                if (!directSend) return;
                if (!await TrySendAsync(payload).ConfigureAwait(false))
                {
                    return;
                }

                // Enqueue returns null when the queue is full, and then there is nothing to
                // delete.
                if (queuedFile is not null)
                {
                    File.Delete(queuedFile);
                }
            }
            catch { }
        }
        catch { }
    }

    /// <summary>İstisnayı günlük dosyasına ekler.</summary>
    /// <returns>Yazılan dosya yolu.</returns>
    public string LogException(DateTime now, string mode, Exception ex)
    {
        Directory.CreateDirectory(logDir);
        // One file per local calendar day. The name format must stay parseable by CleanOldLogs and
        // match WriteLine.
        string file = Path.Combine(logDir, $"crash-{now:yyyy-MM-dd}.log");
        string entry = BuildLogEntry(now, UpdateService.CurrentVersion, mode,
            ex.GetType().FullName ?? "Exception", ex.Message, ex.ToString());
        File.AppendAllText(file, entry + Environment.NewLine, System.Text.Encoding.UTF8);
        return file;
    }

    /// <summary>Log kaydı biçimleyicisi: zaman, sürüm, mod, tip, mesaj, kısaltılmış stack ve ayırıcı.</summary>
    public static string BuildLogEntry(DateTime now, string version, string mode, string type, string message, string stack)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.Append(" | ").Append(version);
        sb.Append(" | ").Append(mode);
        sb.Append(" | ").Append(type);
        sb.Append(" | ").AppendLine(message);
        // The stack is cut at LogStackCapChars (6000) chars.
        sb.AppendLine(Cap(stack ?? "", LogStackCapChars));
        sb.Append("----");
        return sb.ToString();
    }

    /// <summary>Not düzeyinde günlük satırı yazar.</summary>
    public static void LogNote(string message) => WriteLine("NOTE", message);

    /// <summary>Bilgi düzeyinde günlük satırı yazar.</summary>
    public static void LogInfo(string message) => WriteLine("INFO", message);

    private static void WriteLine(string level, string message)
    {
        try
        {
            var reporter = Current;
            // Before Install sets Current, notes and info lines are dropped.
            if (reporter is null) return;
            Directory.CreateDirectory(reporter.logDir);
            var now = DateTime.Now;
            string file = Path.Combine(reporter.logDir, $"crash-{now:yyyy-MM-dd}.log");
            File.AppendAllText(file, $"{now:yyyy-MM-dd HH:mm:ss} | {UpdateService.CurrentVersion} | {level} | {message}{Environment.NewLine}",
                System.Text.Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>30 günden eski günlük dosyalarını siler.</summary>
    public void CleanOldLogs(DateTime now)
    {
        if (!Directory.Exists(logDir)) return;
        foreach (string f in Directory.EnumerateFiles(logDir, "crash-*.log"))
        {
            if (DateTime.TryParseExact(
                    Path.GetFileNameWithoutExtension(f)["crash-".Length..],
                    "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
            {
                // Strictly greater: on 31 Jan, a 1 Jan file (30 days) stays and a 31 Dec file (31
                // days) is deleted.
                if ((now.Date - d.Date).TotalDays > LogRetentionDays)
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Zarfı gönderir. Lisans bilgisi okunabilirse <see cref="EndpointUrl"/>'e lisans
    /// başlıklarıyla, yoksa <see cref="TelemetryEndpointUrl"/>'e gönderilir.
    /// Yalnız 2xx yanıt başarılı sayılır; hata durumunda false döner.
    /// </summary>
    public async Task<bool> TrySendAsync(string json)
    {
        try
        {
            // disposeHandler false keeps an injected handler usable after each per-call client is
            // disposed.
            using var client = httpHandler is null
                ? new HttpClient()
                : new HttpClient(httpHandler, disposeHandler: false);
            // A timeout throws, and the catch turns it into false.
            client.Timeout = TimeSpan.FromSeconds(3);
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            string targetUrl = TelemetryEndpointUrl;
            // License headers are added only when the credentials load.
            if (envelopeDataDir is { } d && FleetCredentialStore.TryLoad(d, out var k, out var m))
            {
                targetUrl = EndpointUrl;
                client.DefaultRequestHeaders.Add("X-License-Key", k);
                client.DefaultRequestHeaders.Add("X-Device-Id", m);
            }
            // A non-blank configured URL overrides both endpoints, and any license headers already
            // added stay on the request. A settings load failure ends in false.
            if (SettingsService.Load().CrashReportUrl.Trim() is { Length: > 0 } configured) targetUrl = configured;
            using var r = await client.PostAsync(targetUrl, content).ConfigureAwait(false);
            return r.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Zarfı kuyruğa yazar: dosya adı <c>yyyyMMddHHmmssfff-&lt;guid&gt;.json</c>.
    /// <see cref="QueueMaxPending"/> kadar bekleyen dosya varsa yazmaz ve null döner.
    /// </summary>
    public string? Enqueue(string json)
    {
        Directory.CreateDirectory(QueueDir);

        int pending = 0;
        foreach (var _ in Directory.EnumerateFiles(QueueDir, "*.json"))
        {
            // Counting stops at the limit. With 50 files pending nothing is written, and with 49
            // the 50th is written.
            if (++pending >= QueueMaxPending) return null;
        }

        string file = Path.Combine(
            QueueDir,
            $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, json, System.Text.Encoding.UTF8);
        return file;
    }

    /// <summary>Bekleyen zarfları dosya adı sırasıyla gönderir; gönderilenleri siler.
    /// Dönüş: gönderilen zarf sayısı.</summary>
    public async Task<int> FlushQueueAsync()
    {
        if (!Directory.Exists(QueueDir)) return 0;
        int sent = 0;
        foreach (var file in Directory.EnumerateFiles(QueueDir, "*.json")
                     .OrderBy(p => p, StringComparer.Ordinal))
        {
            string json;
            // An unreadable file is left in place and skipped.
            try { json = File.ReadAllText(file); } catch { continue; }
            // A failed send does not stop the loop. Later files are still tried, and the failed
            // one stays queued.
            if (!await TrySendAsync(json).ConfigureAwait(false)) continue;
            // A file counts as sent only if its deletion succeeds.
            try { File.Delete(file); sent++; } catch { }
        }
        return sent;
    }

    /// <summary>Gönderim zarfını snake_case anahtarlı JSON olarak biçimler; stack izi
    /// <see cref="LogStackCapChars"/> ile kısaltılır.</summary>
    public static string BuildPayloadJson(
        string version, string machineHash, string mode,
        string type, string message, string stack, DateTime date)
    {
        var envelope = new
        {
            product = Branding.ProductName,
            version,
            machine_hash = machineHash,
            mode,
            type,
            message,
            stack_trace = Cap(stack ?? "", LogStackCapChars),
            date = date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        };
        return System.Text.Json.JsonSerializer.Serialize(envelope);
    }

    /// <summary>SHA-256(machineName + ":" + userName) UTF-8 → ilk 12 hex, küçük harf.</summary>
    public static string MachineHash(string machineName, string userName)
    {
        byte[] digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(machineName + ":" + userName));
        // The 32-byte digest is 64 hex chars. Keeping 12 leaves the first 6 bytes.
        return Convert.ToHexString(digest)[..12].ToLowerInvariant();
    }

    /// <summary>
    /// Cuts at max UTF-16 chars and adds no marker.
    /// </summary>
    private static string Cap(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Kayıtlı çalışma modu; ayarlar okunamazsa varsayılan değer.</summary>
    internal static string CurrentWorkMode()
    {
        // Any failure yields the fixed string "Exception" as the mode.
        try { return SettingsService.Load().WorkMode; }
        catch { return "Exception"; }
    }
}
