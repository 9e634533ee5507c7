/*
 * Runs a local PostgreSQL server either as a pg_ctl process or as a Windows service, chosen each
 * time through PgServiceManager's state checks. EnsureStarted is the startup path: it finds the
 * binaries, starts the service or initializes and starts the process-mode cluster, then polls
 * until a connection opens. EnsureDatabase needs that server already reachable. External tools go
 * through Run, or through RunElevated when they need a UAC prompt. LAN settings are rewritten in
 * the data directory's config files and take effect on restart.
 */
using System.Diagnostics;
using CybeZa.WPF.Services.Diagnostics;
using Npgsql;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Programın kendi PostgreSQL sunucusu: initdb / pg_ctl ile kurma, başlatma ve durdurma, veritabanı,
/// bağlantı cümleleri, yerel ağ erişimi (postgresql.conf, pg_hba.conf, güvenlik duvarı) ve Windows servisi.
/// Her komut konsol penceresi açmadan çalışır; hatalar CrashReporter.LogNote ile yazılır.
/// </summary>
public static class PgServerManager
{
    public const string ServiceName = "PelmeDexPostgreSQL";
    public const string FirewallRuleName = "PelmeDex PostgreSQL";
    /// <summary>
    /// Suffix that tags the one pg_hba.conf line this class adds, so SetLanConfig can find and
    /// remove it.
    /// </summary>
    private const string LanMarker = "# PelmeDex LAN";

    private static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>
    /// pg_ctl / pg_dump / psql klasörü: programla gelen paket (pgsql\bin) yerel uygulama verisine kopyalanıp
    /// oradan kullanılır (servis yolu güncellemelerden etkilenmez); paket yoksa PATH'teki PostgreSQL.
    /// </summary>
    public static string ResolveBinDir()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "pgsql", "bin");
        // The bundled runtime wins over PATH, and whether the service is running is passed to the
        // deployer.
        if (File.Exists(Path.Combine(bundled, Exe("pg_ctl"))))
            return PgRuntimeDeployer.EnsureDeployed(bundled,
                PgServiceManager.QueryState() == ServiceState.Running).BinDir;
        // A PATH entry qualifies only if it holds both pg_ctl and pg_dump; empty entries are
        // skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (dir.Length > 0 && File.Exists(Path.Combine(dir, Exe("pg_ctl"))) && File.Exists(Path.Combine(dir, Exe("pg_dump"))))
                return dir;
        throw new FileNotFoundException("PostgreSQL programları bulunamadı (pgsql\\bin).");
    }

    /// <summary>Komutu gizli pencerede çalıştırır; çıkış kodu ve çıktıyı döndürür.</summary>
    internal static (int Code, string Output) Run(string file, string args, int timeoutMs = 120_000)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before waiting, so a tool that fills one pipe
        // cannot stall while WaitForExit waits.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        // On timeout the whole process tree is killed and (-1, "zaman aşımı") is returned; a
        // failed kill is ignored.
        if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return (-1, "zaman aşımı"); }
        // pg_ctl start/restart'ın başlattığı sunucu çıkış borusunu açık tutar: komut bitince çıktı en çok 2 sn beklenir
        Task.WaitAll([output, err], 2000);
        // A stream not finished within the 2 seconds contributes an empty string. Stdout comes
        // before stderr in the combined text.
        return (p.ExitCode, (output.IsCompleted ? output.Result : "") + (err.IsCompleted ? err.Result : ""));
    }

    /// <summary>Sunucuyu süreç kipinde başlatır; iletileri server.log'a yazılır.</summary>
    private static (int Code, string Output) StartProcessMode(string pgCtl, string pgData, int port)
        => Run(pgCtl, $"start -D \"{pgData}\" -w -t 60 -l \"{Path.Combine(pgData, "server.log")}\" -o \"-p {port}\"");

    /// <summary>Yönetici yetkisiyle (UAC) komut; kullanıcı reddederse false.</summary>
    private static bool RunElevated(string file, string args)
    {
        try
        {
            // UseShellExecute with the runas verb makes Windows show the UAC prompt; output cannot
            // be redirected in this mode.
            using var p = Process.Start(new ProcessStartInfo(file, args)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
            p.WaitForExit();
            // Succeeds only when the elevated command exits with 0. A declined prompt surfaces as
            // an exception and lands in the catch.
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            CrashReporter.LogNote($"Yönetici komutu çalışmadı ({Path.GetFileName(file)}): {ex.Message}");
            return false;
        }
    }

    public static void EnsureStarted(string pgData, int port, string password, string superUser,
        Action<string>? progress, Action<string, double>? phaseTiming)
    {
        var sw = Stopwatch.StartNew();
        // Each phase reports its elapsed seconds through phaseTiming under a short name: bin,
        // initdb, start or baglanti.
        var bin = ResolveBinDir();
        phaseTiming?.Invoke("bin", sw.Elapsed.TotalSeconds);

        var state = PgServiceManager.QueryState();
        // A registered service in any state means the service path is used and pg_ctl start is not
        // called.
        if (state != ServiceState.NotRegistered)
        {
            if (state != ServiceState.Running)
            {
                progress?.Invoke("Veritabanı servisi başlatılıyor…");
                using var sc = new System.ServiceProcess.ServiceController(ServiceName);
                if (state != ServiceState.StartPending) sc.Start(); // açılışta zaten başlıyorsa yalnız beklenir
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            }
        }
        else
        {
            // PG_VERSION exists only in an initialized data directory, so its absence triggers
            // initdb.
            if (!File.Exists(Path.Combine(pgData, "PG_VERSION")))
            {
                progress?.Invoke("Veritabanı ilk kez kuruluyor…");
                sw.Restart();
                InitCluster(bin, pgData, port, password, superUser);
                phaseTiming?.Invoke("initdb", sw.Elapsed.TotalSeconds);
            }
            var pidFile = Path.Combine(pgData, "postmaster.pid");
            if (Run(Path.Combine(bin, Exe("pg_ctl")), $"status -D \"{pgData}\"").Code != 0)
            {
                if (File.Exists(pidFile)) File.Delete(pidFile); // kalmış kilit dosyası
                progress?.Invoke("Veritabanı başlatılıyor…");
                sw.Restart();
                var r = StartProcessMode(Path.Combine(bin, Exe("pg_ctl")), pgData, port);
                phaseTiming?.Invoke("start", sw.Elapsed.TotalSeconds);
                if (r.Code != 0)
                {
                    CrashReporter.LogNote("pg_ctl start başarısız: " + r.Output);
                    throw new InvalidOperationException("PostgreSQL başlatılamadı: " + r.Output.Trim());
                }
            }
        }

        progress?.Invoke("Veritabanına bağlanılıyor…");
        sw.Restart();
        // Connects to the built-in postgres database, which exists before the application's own
        // database is created.
        WaitForConnection(BuildConnectionString(port, superUser, password, "postgres"), TimeSpan.FromSeconds(60));
        phaseTiming?.Invoke("baglanti", sw.Elapsed.TotalSeconds);
    }

    /// <summary>initdb ile boş veri dizini; port ve yalnızca yerel dinleme ayarlanır.</summary>
    internal static void InitCluster(string bin, string pgData, int port, string password, string superUser)
    {
        Directory.CreateDirectory(pgData);
        // The password reaches initdb through a temporary file rather than the command line. The
        // finally block deletes that file even when initdb fails.
        var pwFile = Path.GetTempFileName();
        try
        {
            File.WriteAllText(pwFile, password);
            var r = Run(Path.Combine(bin, Exe("initdb")),
                $"-D \"{pgData}\" -U {superUser} --pwfile=\"{pwFile}\" -E UTF8 -A scram-sha-256");
            if (r.Code != 0)
            {
                CrashReporter.LogNote("initdb başarısız: " + r.Output);
                throw new InvalidOperationException("Veritabanı kurulamadı: " + r.Output.Trim());
            }
        }
        finally { File.Delete(pwFile); }
        // These lines are appended after initdb's defaults. PostgreSQL uses the last setting of a
        // name in the file, so these override the defaults.
        File.AppendAllText(Path.Combine(pgData, "postgresql.conf"),
            $"\nport = {port}\nlisten_addresses = 'localhost'\n");
    }

    private static void WaitForConnection(string connStr, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            // The exception filter retries every 500 ms only while the deadline lies ahead; the
            // first failure after the deadline propagates to the caller.
            try { using var c = new NpgsqlConnection(connStr); c.Open(); return; }
            catch when (DateTime.UtcNow < until) { Thread.Sleep(500); }
        }
    }

    public static void EnsureDatabase(int port, string user, string password, string database, Action<string>? progress)
    {
        // Runs against the postgres database because the target database may not exist yet.
        using var c = new NpgsqlConnection(BuildConnectionString(port, user, password, "postgres"));
        c.Open();
        using var q = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", c);
        q.Parameters.AddWithValue("n", database);
        // ExecuteScalar returns null only when no pg_database row matches, and only that case goes
        // on to create the database.
        if (q.ExecuteScalar() != null) return;
        progress?.Invoke("Veritabanı oluşturuluyor…");
        // CREATE DATABASE takes an identifier, not a parameter, so the name is placed in double
        // quotes and its case is kept.
        using var create = new NpgsqlCommand($"CREATE DATABASE \"{database}\" ENCODING 'UTF8'", c);
        create.ExecuteNonQuery();
    }

    public static string BuildConnectionString(int port, string user, string password, string database)
        => BuildConnectionString("localhost", port, user, password, database);

    public static string BuildConnectionString(string host, int port, string user, string password, string database)
        => new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = port, Username = user, Password = password, Database = database,
        }.ConnectionString;

    /// <summary>
    /// True only when workMode is not Client, a data directory exists and no service is registered.
    /// With a service present the result is always false.
    /// </summary>
    public static bool ShouldStopOnSessionEnding(string workMode, bool pgDataPresent, bool servicePresent)
        => workMode != "Client" && pgDataPresent && !servicePresent;

    public static void TryStopFast(string pgData, string reason)
    {
        try
        {
            // Fast shutdown ends sessions without waiting for them. pg_ctl waits up to 20 s, while
            // Run allows 30 s before killing it. Any failure, including missing binaries, is only
            // logged.
            var r = Run(Path.Combine(ResolveBinDir(), Exe("pg_ctl")), $"stop -D \"{pgData}\" -m fast -w -t 20", 30_000);
            CrashReporter.LogNote($"PostgreSQL durduruldu ({reason}): {r.Code}");
        }
        catch (Exception ex) { CrashReporter.LogNote($"PostgreSQL durdurulamadı ({reason}): {ex.Message}"); }
    }

    /// <summary>
    /// Süreç kipindeki sunucuyu durdurup veri dizinini Windows servisi olarak kaydeder ve başlatır (UAC).
    /// Servis hesabına (NETWORK SERVICE) veri dizininde yetki verilir.
    /// </summary>
    public static bool TryAdoptService(string dataDir, int port)
    {
        // Declared outside the try so the fallback below can restart the server when a step after
        // resolving pg_ctl fails.
        string? pgCtl = null;
        try
        {
            pgCtl = Path.Combine(ResolveBinDir(), Exe("pg_ctl"));
            // The process-mode server is stopped first so the service can take the same data
            // directory and port; the result is not checked.
            Run(pgCtl, $"stop -D \"{dataDir}\" -m fast -w -t 30");
            // The steps are joined with &&, so registration runs only after icacls succeeds and
            // the start only after registration. cmd's exit code becomes RunElevated's result.
            var script = $"/c icacls \"{dataDir}\" /grant \"NT AUTHORITY\\NETWORK SERVICE\":(OI)(CI)F /T /Q"
                + $" && \"{pgCtl}\" register -N {ServiceName} -D \"{dataDir}\" -S auto -o \"-p {port}\""
                + $" && (sc start {ServiceName} || \"{pgCtl}\" unregister -N {ServiceName})"; // başlamayan servis kaydı geri alınır
            // Success needs both a zero exit code and the service actually being registered
            // afterwards.
            if (RunElevated("cmd.exe", script) && PgServiceManager.IsRegistered()) return true;
        }
        catch (Exception ex) { CrashReporter.LogNote("Servis kurulamadı: " + ex.Message); }
        // kurulamadı: sunucu eskisi gibi süreç kipinde çalışır
        if (pgCtl != null && !PgServiceManager.IsRegistered()) StartAgain(pgCtl, dataDir, port);
        return false;
    }

    private static void StartAgain(string pgCtl, string dataDir, int port)
    {
        try
        {
            var r = StartProcessMode(pgCtl, dataDir, port);
            if (r.Code != 0) CrashReporter.LogNote("pg_ctl start başarısız: " + r.Output);
        }
        catch (Exception ex) { CrashReporter.LogNote("PostgreSQL başlatılamadı: " + ex.Message); }
    }

    /// <summary>Servisi durdurup kaydını siler (UAC); sunucu yeniden süreç kipinde çalışır.</summary>
    public static bool TryAbandonService(string dataDir, int port)
    {
        try
        {
            // The command below uses & rather than &&, so unregister runs even when net stop
            // fails. A declined UAC prompt returns false and leaves the service untouched.
            var pgCtl = Path.Combine(ResolveBinDir(), Exe("pg_ctl"));
            // net stop servis durana dek bekler; sonra sunucu süreç kipinde aynı portta başlar
            if (!RunElevated("cmd.exe", $"/c net stop {ServiceName} & \"{pgCtl}\" unregister -N {ServiceName}"))
                return false;
            // If the service is still registered, the process-mode start is skipped, since both
            // would use the same port.
            if (PgServiceManager.IsRegistered()) return false;
            StartAgain(pgCtl, dataDir, port);
            return true;
        }
        catch (Exception ex) { CrashReporter.LogNote("Servis kaldırılamadı: " + ex.Message); return false; }
    }

    public static bool FirewallRuleExists()
    {
        // netsh exits non-zero when no rule has that name, and a failure to run netsh also counts
        // as no rule.
        try { return Run("netsh", $"advfirewall firewall show rule name=\"{FirewallRuleName}\"").Code == 0; }
        catch { return false; }
    }

    public static void EnsureFirewallRule(int port)
    {
        if (FirewallRuleExists()) return;
        if (!RunElevated("netsh", $"advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={port}"))
            throw new InvalidOperationException("Güvenlik duvarı kuralı eklenemedi.");
    }

    /// <summary>Yerel ağdaki terminaller için: tüm adreslerden dinle, aynı ağa parola ile izin ver; sonra yeniden yükle.</summary>
    public static void EnableLanAccess(string pgData)
    {
        SetLanConfig(pgData, true);
        Reload(pgData);
    }

    public static void DisableLanAccess(string pgData)
    {
        SetLanConfig(pgData, false);
        Reload(pgData);
    }

    /// <summary>postgresql.conf'taki listen_addresses ve pg_hba.conf'taki ağ satırını yazar ya da geri alır.</summary>
    internal static void SetLanConfig(string pgData, bool enable)
    {
        var conf = Path.Combine(pgData, "postgresql.conf");
        // Drops every active listen_addresses line, leaving commented ones that start with #, then
        // appends one, so repeated calls leave exactly one such line.
        var lines = File.ReadAllLines(conf)
            .Where(l => !l.TrimStart().StartsWith("listen_addresses", StringComparison.Ordinal)).ToList();
        lines.Add(enable ? "listen_addresses = '*'" : "listen_addresses = 'localhost'");
        File.WriteAllLines(conf, lines);

        var hba = Path.Combine(pgData, "pg_hba.conf");
        // Every marked line is removed, and one is added back when enabling. samenet admits
        // clients on the server's own subnets with password authentication.
        var hbaLines = File.ReadAllLines(hba).Where(l => !l.EndsWith(LanMarker, StringComparison.Ordinal)).ToList();
        if (enable) hbaLines.Add("host    all    all    samenet    scram-sha-256    " + LanMarker);
        File.WriteAllLines(hba, hbaLines);
    }

    /// <summary>listen_addresses yeniden başlatma ister: servis kipinde servis, süreç kipinde pg_ctl restart.</summary>
    private static void Reload(string pgData)
    {
        try
        {
            var pgCtl = Path.Combine(ResolveBinDir(), Exe("pg_ctl"));
            // net stop servis durana, net start çalışana dek bekler
            if (PgServiceManager.IsRegistered())
            {
                // & makes net start run even if net stop fails, and the whole command needs only
                // one UAC prompt.
                if (!RunElevated("cmd.exe", $"/c net stop {ServiceName} & net start {ServiceName}"))
                    CrashReporter.LogNote("PostgreSQL servisi yeniden başlatılamadı.");
            }
            else
                Run(pgCtl, $"restart -D \"{pgData}\" -m fast -w -t 60 -l \"{Path.Combine(pgData, "server.log")}\"");
        }
        catch (Exception ex) { CrashReporter.LogNote("PostgreSQL yeniden başlatılamadı: " + ex.Message); }
    }
}
