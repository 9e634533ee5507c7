using System.Diagnostics;
using System.Windows;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using Npgsql;

namespace CybeZa.WPF.Services.Backup;

/// <summary>
/// Tek tıkla ZIP yedek oluşturma ve yedekten geri yükleme.
///
/// <para>ZIP içeriği: manifest, veritabanı dökümü (SQL) ve ürün görselleri.</para>
///
/// <para>Restore yolu: önce otomatik "restore-öncesi" yedek alınır, sonra mevcut veritabanı
/// temizlenir, ardından SQL dosyası psql ile beslenir. Görseller silinip ZIP'ten geri yazılır.</para>
/// </summary>
public static class BackupService
{
    /// <summary>Kullanıcı yedeklerinin dosya adı öneki.</summary>
    private const string BackupPrefix = "sytato-yedek-";

    /// <summary>Restore-öncesi otomatik yedeğin dosya adı öneki.</summary>
    private const string PreRestorePrefix = "sytato-yedek-restore-oncesi-";

    /// <summary>
    /// Yedek dosya adını üretir — önek + zaman damgası + uzantı.
    /// Önek verilmemişse standart yedek öneki alınır.
    /// </summary>
    public static string BuildFileName(DateTime now, string prefix = null)
        => $"{(prefix ?? tm.adg.sA())}{now.ToString(tm.adg.sa())}{tm.adg.sB()}";

    /// <summary>
    /// Dosya adı yedek damgalı mı? Damga ayrıştırılamazsa ya da uzantı uymuyorsa false döner.
    /// </summary>
    internal static bool TryParseFileName(string path, out DateTime stamp)
    {
        stamp = default;
        string name = Path.GetFileName(path);
        if (!name.EndsWith(tm.adg.sB(), StringComparison.OrdinalIgnoreCase)) return false;
        // The last four characters are dropped as the extension. The stamp is the final 15
        // characters of what remains, so the prefix length does not matter.
        string stem = name[..^4];
        // Names too short to hold a stamp are not backups.
        if (stem.Length < 15) return false;
        string stamped = stem[^15..];
        return DateTime.TryParseExact(stamped, tm.adg.sa(),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out stamp);
    }

    /// <summary>Ayarlar ekranının yedek listesi için dosya adındaki zaman damgası.</summary>
    public static bool TryParseStamp(string fileName, out DateTime stamp) => TryParseFileName(fileName, out stamp);

    /// <summary>Dosya adındaki (yerel saat) damganın UTC karşılığı.</summary>
    public static bool TryTimestampUtcFromZipName(string path, out DateTime utc)
    {
        bool ok = TryParseFileName(path, out var stamp);
        // The stamp carries no zone; marking it Local makes the conversion explicit.
        utc = ok ? DateTime.SpecifyKind(stamp, DateTimeKind.Local).ToUniversalTime() : default;
        return ok;
    }

    /// <summary>
    /// Yedek dosyaları arasından en yeni N tanesini tutar, fazlasını silinecekler listesi olarak döner.
    /// </summary>
    internal static IReadOnlyList<string> GetOldZipsToDelete(IEnumerable<string> files, int keep) =>
        files.Where(IsBackupFile)
             .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
             .Skip(keep)
             .ToList();

    /// <summary>
    /// Dosya bir kullanıcı yedeği mi? Restore-öncesi yedekler hariç tutulur.
    /// </summary>
    private static bool IsBackupFile(string path)
    {
        string name = Path.GetFileName(path);
        // Names starting with the prefix passed for pre-restore backups are excluded, so retention
        // never deletes them.
        return name.StartsWith(tm.adg.sA(), StringComparison.Ordinal)
            && name.EndsWith(tm.adg.sB(), StringComparison.OrdinalIgnoreCase)
            && !name.StartsWith(tm.adg.sb(), StringComparison.Ordinal);
    }

    /// <summary>Çalışan harici araç süreçleri; iptal/kapatma sırasında öldürülebilmeleri için tutulur.</summary>
    private static readonly object syncLock = new();
    private static readonly List<Process> activeTools = [];

    /// <summary>
    /// Harici araç (pg_dump/psql) için azami bekleme süresi; aşılırsa süreç öldürülür.
    /// </summary>
    internal static readonly TimeSpan ToolTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Çalışmakta olan tüm harici araç süreçlerini (süreç ağacıyla birlikte) öldürür.
    /// </summary>
    public static void KillActiveTools()
    {
        List<Process> snapshot;
        lock (syncLock)
        {
            // The list is copied and cleared under the lock and the processes are killed outside
            // it, so Kill calls never hold the lock.
            snapshot = [.. activeTools];
            activeTools.Clear();
        }
        foreach (var p in snapshot)
        {
            // A process can exit between the check and Kill, which then throws; that exception is
            // ignored.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { /* zaten yoksa yut */ }
        }
    }

    /// <summary>
    /// Mevcut ayarlarla ZIP yedek alır. Sonuçta ZIP yolu döner.
    /// </summary>
    public static async Task<BackupResult> CreateBackupAsync(string destFolder, int retention = 15)
    {
        try
        {
            // Without stored database credentials, no tool is started and a failed result is
            // returned.
            if (!PgCredentialStore.TryLoad(DbConfig.AppDataDir, out string password))
                return new BackupResult(false, null, tm.adg.TV(), null);

            var settings = SettingsService.Load();
            // A blank or whitespace secondary folder is passed as null, which SecondarySync treats
            // as off.
            return await CreateBackupAsync(destFolder, retention, 5433, tm.adg.FM(), password,
                tm.adg.sC(), ProductImageStore.ImagesDir, settings.WorkMode, DateTime.Now,
                null, true,
                string.IsNullOrWhiteSpace(settings.SecondaryBackupFolder) ? null : settings.SecondaryBackupFolder);
        }
        catch (Exception ex)
        {
            // Exceptions become a failed BackupResult; this method never throws them to callers.
            return new BackupResult(false, null, tm.adg.Tv() + ex.Message, null);
        }
    }

    /// <summary>
    /// pg_dump + ZIP sıkıştırma. <c>destFolder</c> yoksa yaratılır, döküm geçici bir
    /// klasöre yazılır, ZIP oluşturulur ve geçici klasör temizlenir.
    /// </summary>
    ///
    /// <remarks>
    /// <c>fileNamePrefix</c>: verilirse dosya adı bu önekle kurulur.
    /// </remarks>
    internal static async Task<BackupResult> CreateBackupAsync(
        string destFolder, int retention,
        int port, string user, string password,
        string dbName, string imagesDir, string workMode, DateTime now,
        string fileNamePrefix = null, bool cleanupAfter = true,
        string secondaryFolder = null)
    {
        string tempRoot = null;

        try
        {
            // destFolder is created first so the ZIP and the retention pass have a folder to work
            // in.
            Directory.CreateDirectory(destFolder);

            // Each run gets a fresh GUID-named temp folder, so concurrent or leftover runs never
            // share files.
            tempRoot = Path.Combine(Path.GetTempPath(),
                tm.adg.TW() + Guid.NewGuid().ToString(tm.adg.MX()));
            Directory.CreateDirectory(tempRoot);

            string pgBin = Path.Combine(PgServerManager.ResolveBinDir(), tm.adg.Tw());
            string sqlPath = Path.Combine(tempRoot, tm.adg.TX());
            var dumpArgs = $"{tm.adg.Pe()}{port}{tm.adg.Tx()}{user}{tm.adg.TY()}{dbName}{tm.adg.Ty()}{sqlPath}{tm.adg.Oe()}";
            var dumpResult = await RunToolAsync(pgBin, dumpArgs, password, tm.adg.TZ());
            // A failed dump returns before anything is zipped, and finally still removes the temp
            // folder.
            if (dumpResult is not null) return dumpResult;

            // The images folder is created even when the source is missing, so every ZIP contains
            // it, possibly empty.
            CopySimple(imagesDir, Path.Combine(tempRoot, tm.adg.Fd()));

            var manifest = new BackupManifest(now.ToString(tm.adg.Tz()),
                UpdateService.CurrentVersion, dbName, workMode);
            File.WriteAllText(Path.Combine(tempRoot, tm.adg.tA()), manifest.ToJson());

            string zipPath = Path.Combine(destFolder, BuildFileName(now, fileNamePrefix));
            // ZipFile.CreateFromDirectory throws if the target exists, so two backups with the
            // same stamp replace each other instead of failing.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            System.IO.Compression.ZipFile.CreateFromDirectory(tempRoot, zipPath);

            // This runs after the new ZIP exists, so the new file counts as one of the kept files.
            if (cleanupAfter) RetentionCleanup(destFolder, retention);

            // Ağ yedeği: ağ sorunu yedeği düşürmez, sonucu BackupResult'ın
            // dördüncü alanına aktarılır.
            string secondaryError = SecondarySync(zipPath, secondaryFolder, destFolder, retention, cleanupAfter);
            return new BackupResult(true, zipPath, null, secondaryError);
        }
        catch (Exception ex)
        {
            return new BackupResult(false, null, tm.adg.ta() + ex.Message, null);
        }
        finally
        {
            if (tempRoot != null)
            {
                try { Directory.Delete(tempRoot, true); } catch { }
            }
        }
    }

    /// <summary>
    /// Manifest uyumluluk kontrolü. Yedek başka bir veritabanına aitse ya da şu an çalışandan
    /// daha yüksek bir ana sürümle alınmışsa uyarı metni döner; uygunsa <c>null</c>.
    /// </summary>
    internal static string GetRestoreVersionWarning(BackupManifest manifest)
    {
        // A backup of another database name is refused before any version check.
        if (manifest.DbName != tm.adg.sC()) return tm.adg.sc();
        // Only the major part is compared. Newer minor versions pass, and an unparsable version on
        // either side is not blocked.
        if (Version.TryParse(manifest.AppVersion, out var backupVer) &&
            Version.TryParse(UpdateService.CurrentVersion, out var current) &&
            backupVer.Major > current.Major)
        {
            return tm.adg.sD() + manifest.AppVersion + tm.adg.sd() + tm.adg.sE() + UpdateService.CurrentVersion + tm.adg.se();
        }
        return null;
    }

    /// <summary>
    /// ZIP dosyasından geri yükler. Akış: (1) ZIP açılır; (2) manifest okunur; (3) restore-öncesi
    /// otomatik yedek alınır; (4) veritabanı temizlenir; (5) SQL psql ile beslenir;
    /// (6) görseller geri yazılır.
    /// </summary>
    public static async Task<BackupResult> RestoreBackupAsync(string zipPath)
    {
        try
        {
            if (!PgCredentialStore.TryLoad(DbConfig.AppDataDir, out string password))
                return new BackupResult(false, null, tm.adg.TV(), null);

            var settings = SettingsService.Load();
            return await RestoreBackupAsync(zipPath, BackupPaths.ResolveFolder(settings.BackupFolder),
                5433, tm.adg.FM(), password, tm.adg.sC(),
                ProductImageStore.ImagesDir, settings.WorkMode, DateTime.Now);
        }
        catch (Exception ex)
        {
            return new BackupResult(false, null, tm.adg.tj() + ex.Message, null);
        }
    }

    /// <summary>
    /// Asıl restore akışı; <c>preRestoreFolder</c> restore-öncesi otomatik yedeğin yazılacağı klasördür.
    /// </summary>
    internal static async Task<BackupResult> RestoreBackupAsync(
        string zipPath, string preRestoreFolder,
        int port, string user, string password,
        string dbName, string imagesDir, string workMode, DateTime now)
    {
        string tempRoot = null;
        try
        {
            if (!File.Exists(zipPath))
                return new BackupResult(false, null, tm.adg.tB() + zipPath, null);

            tempRoot = Path.Combine(Path.GetTempPath(),
                tm.adg.tb() + Guid.NewGuid().ToString(tm.adg.MX()));
            try
            {
                // A corrupt archive raises InvalidDataException and gets its own message; other
                // extraction errors fall to the outer catch.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempRoot, overwriteFiles: true);
            }
            catch (InvalidDataException)
            {
                return new BackupResult(false, null, tm.adg.tC() + zipPath, null);
            }

            string manifestPath = Path.Combine(tempRoot, tm.adg.tA());
            if (!File.Exists(manifestPath))
                return new BackupResult(false, null, tm.adg.tc(), null);

            var manifest = BackupManifest.FromJson(File.ReadAllText(manifestPath));
            if (manifest is null)
                return new BackupResult(false, null, tm.adg.tD(), null);

            // All checks on the ZIP run before anything destructive, so a rejected file leaves the
            // database untouched.
            string versionWarning = GetRestoreVersionWarning(manifest);
            if (versionWarning is not null)
                return new BackupResult(false, null, versionWarning, null);

            string sqlPath = Path.Combine(tempRoot, tm.adg.TX());
            if (!File.Exists(sqlPath))
                return new BackupResult(false, null, tm.adg.td(), null);

            // This backup is taken before the database is cleared. Retention 0 removes nothing
            // here only because cleanupAfter is false.
            var preRestore = await CreateBackupAsync(
                destFolder: preRestoreFolder, retention: 0,
                port, user, password, dbName, imagesDir, workMode, now,
                fileNamePrefix: tm.adg.sb(), cleanupAfter: false, secondaryFolder: null);
            // If the pre-restore backup fails, the restore stops before touching the database.
            if (!preRestore.Ok)
            {
                return new BackupResult(false, null, tm.adg.tE() + preRestore.Error, null);
            }

            // Mevcut bağlantı havuzlarını boşalt — canlı Npgsql bağlantıları temizlemeyi engellemesin.
            NpgsqlConnection.ClearAllPools();

            using (var admCn = new NpgsqlConnection(
                $"{tm.adg.te()}{port}{tm.adg.Pt()}{user}{tm.adg.PU()}{password}{tm.adg.Pu()}{dbName}{tm.adg.tF()}"))
            {
                await admCn.OpenAsync();

                // 1. Mevcut veriyi temizle; psql ardından temiz veritabanına içe alır.
                using (var drop = admCn.CreateCommand())
                {
                    drop.CommandText = tm.adg.tf();
                    // Allows 120 seconds instead of the shorter Npgsql default, since clearing a
                    // large database can take longer.
                    drop.CommandTimeout = 120;
                    await drop.ExecuteScalarAsync();
                }

                // 2. SQL'i psql ile besle.
                string psql = Path.Combine(PgServerManager.ResolveBinDir(), tm.adg.tG());
                var psqlArgs = $"{tm.adg.Pe()}{port}{tm.adg.Tx()}{user}{tm.adg.TY()}{dbName}{tm.adg.tg()}{sqlPath}{tm.adg.Oe()}";
                var psqlResult = await RunToolAsync(psql, psqlArgs, password, tm.adg.tH());
                // At this point the database is already cleared, so the pre-restore ZIP path is
                // appended to show where the earlier data is.
                if (psqlResult is not null)
                    return psqlResult with { Error = tm.adg.th() + psqlResult.Error + tm.adg.tI() + preRestore.Path };
            }

            // 3. Görselleri geri yaz; hata olursa geri yükleme başarılı sayılır, uyarı taşınır.
            string? imgWarn = null;
            // Image errors do not undo the restore; the result still reports success, with the
            // warning in its fourth field.
            try { CopyImages(Path.Combine(tempRoot, tm.adg.Fd()), imagesDir); }
            catch (Exception ex) { imgWarn = tm.adg.ti() + ex.Message; }

            // A successful restore returns no path.
            return new BackupResult(true, null, null, imgWarn);
        }
        catch (Exception ex)
        {
            return new BackupResult(false, null, tm.adg.tJ() + ex.Message, null);
        }
        finally
        {
            if (tempRoot != null)
            {
                try { Directory.Delete(tempRoot, true); } catch { }
            }
        }
    }

    /// <summary>
    /// pg_dump / psql süreçlerini çalıştırır; stderr okunur ve çıkış kodu 0 değilse hata
    /// <see cref="BackupResult"/> döner. Başarılıysa null döner.
    ///
    /// Asla sınırsız beklenmez: <see cref="ToolTimeout"/> içinde bitmezse süreç öldürülür
    /// (tüm ağaç); çalışırken aktif araçlar listesinde tutulur ki iptal/kapatma da öldürebilsin.
    /// </summary>
    private static async Task<BackupResult?> RunToolAsync(
        string exePath, string args, string password, string tool, TimeSpan? toolTimeout = null)
    {
        using var proc = new Process();
        proc.StartInfo = new ProcessStartInfo
        {
            FileName = exePath, Arguments = args,
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
        };
        // The password goes into the child's environment, not into the argument string.
        proc.StartInfo.Environment[tm.adg.tK()] = password;
        // This throws; the callers' catch turns it into a failed result.
        if (!proc.Start()) throw new InvalidOperationException(tool + tm.adg.tk());

        lock (syncLock) activeTools.Add(proc);
        try
        {
            // stderr is read while the tool runs; waiting for exit first could stall the tool once
            // the redirected pipe fills.
            var stderrTask = proc.StandardError.ReadToEndAsync();

            // The default is 15 minutes; toolTimeout overrides it for a single call.
            using var cts = new CancellationTokenSource(toolTimeout ?? ToolTimeout);
            try
            {
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill errors are ignored, and the timeout result is returned either way.
                try { proc.Kill(entireProcessTree: true); } catch { }
                return new BackupResult(false, null, tool + tm.adg.tL(), null);
            }

            string err = await stderrTask;
            return proc.ExitCode == 0 ? null : new BackupResult(false, null, tool + tm.adg.tl() + err, null);
        }
        finally
        {
            // This runs even after a timeout, or after KillActiveTools has already cleared the
            // list; Remove then does nothing.
            lock (syncLock) activeTools.Remove(proc);
        }
    }

    /// <summary>Kaynak klasördeki dosyaları hedefe kopyalar (alt klasörler hariç).</summary>
    private static void CopySimple(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        // Only top-level files are copied; subfolders are skipped.
        if (!Directory.Exists(src)) return;
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), overwrite: true);
    }

    /// <summary>Eski görselleri tamamen sil, src'den yeni olanları kopyala.</summary>
    private static void CopyImages(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        // Existing images are deleted one by one. A file that cannot be deleted stays, and is
        // overwritten if the ZIP has a file of the same name.
        foreach (var f in Directory.GetFiles(dest))
            try { File.Delete(f); } catch { }
        CopySimple(src, dest);
    }

    /// <summary>
    /// Retention. Yeni yedekten sonra en yeni <paramref name="keep"/> yedek dışındakiler
    /// silinir (atomik değil — yarım silme kabul).
    /// </summary>
    private static void RetentionCleanup(string folder, int keep)
    {
        foreach (var path in GetOldZipsToDelete(Directory.GetFiles(folder, tm.adg.sF()), keep))
        {
            try { File.Delete(path); } catch { /* tutuyorsa sonraki yedekte tekrar denenir */ }
        }
    }

    /// <summary>
    /// Ağ yedeği: <paramref name="zipPath"/> <paramref name="secondaryFolder"/>'a da kopyalanır.
    /// <list type="bullet">
    /// <item><description><paramref name="secondaryFolder"/> boşsa atlanır.</description></item>
    /// <item><description><paramref name="secondaryFolder"/> birincil yedek klasörüyle aynıysa atlanır.</description></item>
    /// <item><description><paramref name="applyRetention"/> true ise ağ klasöründe de retention uygulanır.</description></item>
    /// <item><description>Ağ sorunu yedeği düşürmez — hata metni döner.</description></item>
    /// </list>
    /// </summary>
    internal static string SecondarySync(
        string zipPath, string secondaryFolder, string primaryFolder, int retention, bool applyRetention)
    {
        if (string.IsNullOrWhiteSpace(secondaryFolder)) return null;

        // Both paths are made absolute and trailing separators are dropped before a
        // case-insensitive compare. C:\Backups\ and c:\backups count as the same folder, so the
        // ZIP is not copied onto itself.
        if (PathsEqual(secondaryFolder, primaryFolder)) return null;

        try
        {
            Directory.CreateDirectory(secondaryFolder);
            string dest = Path.Combine(secondaryFolder, Path.GetFileName(zipPath));
            // Overwrite lets a re-run with the same file name replace the earlier copy.
            File.Copy(zipPath, dest, overwrite: true);
            if (applyRetention) RetentionCleanup(secondaryFolder, retention);
            return null;
        }
        catch (Exception ex)
        {
            // Errors are returned, not thrown, so the primary backup still counts as done.
            return tm.adg.sf() + ex.Message;
        }
    }

    /// <summary>İki yolu normalize edip büyük/küçük harf duyarsız karşılaştırır.</summary>
    private static bool PathsEqual(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Yolu mutlak yola çevirir ve sondaki ayracı atar — karşılaştırma netliği.</summary>
    internal static string Normalize(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
