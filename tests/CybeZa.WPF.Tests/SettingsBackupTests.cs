/*
 * Tests the backup and restore service against the PostgreSQL test server with real pg_dump and
 * psql runs. It also tests the pure helpers around that service: stamps read from backup file
 * names, backup health evaluation and the work-mode guard. Backups and restores get fixed clock
 * values, so the stamped zip names can be asserted exactly. The restore test uses a database
 * created under the program's own name, and every test works in fresh temporary folders.
 */
using System.IO.Compression;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Backup;
using CybeZa.WPF.Services.Cluster;
using Npgsql;

namespace CybeZa.WPF.Tests;

// pg_dump / psql PATH'teki PostgreSQL klasöründen gelir (PgServerManager.ResolveBinDir): testler
// PATH=/usr/lib/postgresql/15/bin:$PATH ile çalışır.
public class SettingsBackupTests
{
    /// <summary>
    /// Each call returns a new, uniquely named temp folder; the folders are not removed here.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("cybeza-yedek-").FullName;

    /// <summary>Geri yükleme yalnız programın kendi veritabanının ("pelmedex") yedeğini kabul eder: test sunucusunda o adla açılır.</summary>
    private static string CreatePelmedex()
    {
        using (var c = new NpgsqlConnection(TestDb.Server))
        {
            c.Open();
            // Önceki çalışmanın veritabanı silinmez (DROP denetim noktası bekler), TestDb'nin adlarıyla kenara alınır.
            var old = "t_" + Guid.NewGuid().ToString("N")[..16];
            // The DO block renames only when that database exists, so a clean server does not
            // fail. The random t_ name avoids clashes between earlier runs.
            new NpgsqlCommand($"DO $$BEGIN IF EXISTS (SELECT 1 FROM pg_database WHERE datname='pelmedex') THEN ALTER DATABASE pelmedex RENAME TO {old}; END IF; END$$", c).ExecuteNonQuery();
        }
        return TestDb.CreateEmpty("pelmedex");
    }

    /// <summary>
    /// Port, user, password and database come from the builder; retention is 15 unless keep is
    /// given, and the mode string is "Standalone".
    /// </summary>
    private static Task<BackupResult> Backup(NpgsqlConnectionStringBuilder b, string folder, string images, DateTime now,
        int keep = 15, string? secondary = null)
        => BackupService.CreateBackupAsync(folder, keep, b.Port, b.Username!, b.Password!, b.Database!, images, "Standalone", now,
            secondaryFolder: secondary);

    [Fact]
    public async Task BackupThenRestoreBringsTheProductAndImagesBack()
    {
        var cs = CreatePelmedex();
        // seedIfEmpty false keeps the database empty, so Products.Single works after the restore.
        DbInitializer.Initialize(cs, seedIfEmpty: false);
        var b = new NpgsqlConnectionStringBuilder(cs);
        using (var db = new EczaDbContext(cs))
        {
            var p = new Product { Name = "Defter A4", Barcode = "8690001", Quantity = 5, VatRate = 20 };
            p.Prices.Add(new ProductPrice { PriceType = ProductPriceType.Selling, Price = 42.5 });
            db.Products.Add(p);
            db.SaveChanges();
        }
        var folder = TempDir();
        var images = TempDir();
        // One image file checks that restore brings the images folder back too.
        File.WriteAllText(Path.Combine(images, "1.png"), "resim");

        // The fixed time makes the stamp predictable: yyyyMMdd-HHmmss gives 20260304-102030.
        var now = new DateTime(2026, 3, 4, 10, 20, 30);
        var made = await Backup(b, folder, images, now);
        Assert.True(made.Ok, made.Error);
        Assert.Equal(Path.Combine(folder, "sytato-yedek-20260304-102030.zip"), made.Path);

        using (var db = new EczaDbContext(cs))
        {
            var p = db.Products.Single();
            // After the backup, the product is renamed and restocked, a second product is added
            // and the image is deleted; restore must undo all of it.
            p.Name = "Değişti";
            p.Quantity = 99;
            db.Products.Add(new Product { Name = "Yedekten sonra", Quantity = 1 });
            db.SaveChanges();
        }
        File.Delete(Path.Combine(images, "1.png"));

        // Restoring one hour later stamps the safety backup 112030.
        var restored = await BackupService.RestoreBackupAsync(made.Path!, folder, b.Port, b.Username!, b.Password!, b.Database!,
            images, "Standalone", now.AddHours(1));
        Assert.True(restored.Ok, restored.Error);

        using (var db = new EczaDbContext(cs))
        {
            var p = db.Products.Single();
            // The original values return, and Single proves the added product is gone.
            Assert.Equal(("Defter A4", "8690001", 5), (p.Name, p.Barcode, p.Quantity));
            Assert.Equal(42.5, db.Set<ProductPrice>().Single(x => x.ProductId == p.Id).Price);
        }
        Assert.Equal("resim", File.ReadAllText(Path.Combine(images, "1.png")));
        // Geri yüklemeden önce o anki veri ayrıca yedeklenir.
        Assert.True(File.Exists(Path.Combine(folder, "sytato-yedek-restore-oncesi-20260304-112030.zip")));
    }

    [Fact]
    public async Task RetentionKeepsTheNewestAndCopiesToTheSecondFolder()
    {
        // An empty database is enough, because only a dump is taken.
        var b = new NpgsqlConnectionStringBuilder(TestDb.CreateEmpty());
        var folder = TempDir();
        var second = TempDir();
        foreach (var old in new[] { "sytato-yedek-20260101-090000.zip", "sytato-yedek-20260102-090000.zip",
                     "sytato-yedek-restore-oncesi-20250101-090000.zip" })
        {
            // Empty placeholder files with validly stamped names go into both folders.
            File.WriteAllText(Path.Combine(folder, old), "");
            File.WriteAllText(Path.Combine(second, old), "");
        }

        // With keep 2, the new 0201 backup and the newest older one, 0102, remain, while 0101 is
        // deleted. The older restore-oncesi file is kept too, so pre-restore files fall outside
        // the count; the second folder is pruned the same way.
        var made = await Backup(b, folder, TempDir(), new DateTime(2026, 2, 1, 8, 0, 0), keep: 2, secondary: second);
        Assert.True(made.Ok, made.Error);
        Assert.Null(made.Warning);
        string[] kept = ["sytato-yedek-20260102-090000.zip", "sytato-yedek-20260201-080000.zip",
            "sytato-yedek-restore-oncesi-20250101-090000.zip"];
        // Ordinal ordering gives the same order as the kept array.
        Assert.Equal(kept, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal(kept, Directory.GetFiles(second).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        using var zip = ZipFile.OpenRead(made.Path!);
        Assert.Contains(zip.Entries, e => e.FullName == "db.sql");
        Assert.Contains(zip.Entries, e => e.FullName == "manifest.json");
    }

    [Fact]
    public async Task RestoreRefusesZipsThatAreNotThisProgramsBackup()
    {
        var folder = TempDir();
        // Three inputs are rejected: a zip with only db.sql, a zip whose manifest's third value is
        // "baska", and a path that does not exist.
        var noManifest = Path.Combine(folder, "sytato-yedek-20260101-090000.zip");
        using (var z = ZipFile.Open(noManifest, ZipArchiveMode.Create)) z.CreateEntry("db.sql");
        var otherDb = Path.Combine(folder, "sytato-yedek-20260102-090000.zip");
        using (var z = ZipFile.Open(otherDb, ZipArchiveMode.Create))
        {
            using var w = new StreamWriter(z.CreateEntry("manifest.json").Open());
            w.Write(new BackupManifest("2026-01-02 09:00:00", "1.0.0", "baska", "Standalone").ToJson());
        }

        foreach (var zip in new[] { noManifest, otherDb, Path.Combine(folder, "yok.zip") })
        {
            // Placeholder connection values are passed; each zip must be refused on its own
            // contents.
            var r = await BackupService.RestoreBackupAsync(zip, folder, 1, "u", "p", "pelmedex", TempDir(), "Standalone", DateTime.Now);
            Assert.False(r.Ok);
        }
        Assert.Equal(2, Directory.GetFiles(folder).Length); // güvenlik yedeğine bile gelinmedi
    }

    [Fact]
    public void BackupListStampsAreReadFromTheFileName()
    {
        // Both regular and restore-oncesi names parse; a name without a valid stamp, or one with a
        // non-zip extension, fails.
        Assert.True(BackupService.TryParseStamp("sytato-yedek-20260304-102030.zip", out var t));
        Assert.Equal(new DateTime(2026, 3, 4, 10, 20, 30), t);
        Assert.True(BackupService.TryParseStamp("sytato-yedek-restore-oncesi-20260304-102030.zip", out _));
        Assert.False(BackupService.TryParseStamp("sytato-yedek-bozuk.zip", out _));
        Assert.False(BackupService.TryParseStamp("sytato-yedek-20260304-102030.txt", out _));
        // Also works on a full Windows path, and returns a UTC value whose local equivalent is the
        // parsed stamp.
        Assert.True(BackupService.TryTimestampUtcFromZipName(@"C:\y\sytato-yedek-20260304-102030.zip", out var utc));
        Assert.Equal(DateTimeKind.Utc, utc.Kind);
        Assert.Equal(t, utc.ToLocalTime());
    }

    [Fact]
    public void HealthWarnsWhenNeverStaleOrFailedAndClearsForARecentBackup()
    {
        var today = new DateTime(2026, 5, 10, 14, 0, 0);
        // Evaluate takes the last backup date, the last error and now; an empty date gives Never.
        Assert.Equal(BackupHealthLevel.Never, BackupHealth.Evaluate("", "", today).Level);
        Assert.Equal(BackupHealthLevel.Ok, BackupHealth.Evaluate("2026-05-10", "", today).Level);
        Assert.Null(BackupHealth.Evaluate("2026-05-10", "", today).Message);
        // A backup three days old is still Ok, while four days old is Stale and the message
        // carries the day count.
        Assert.Equal(BackupHealthLevel.Ok, BackupHealth.Evaluate("2026-05-07", null, today).Level);
        var stale = BackupHealth.Evaluate("2026-05-06", null, today);
        Assert.Equal(BackupHealthLevel.Stale, stale.Level);
        Assert.Contains("4", stale.Message);
        // An error text gives Failed even with a same-day backup, and the error is repeated in the
        // message.
        var failed = BackupHealth.Evaluate("2026-05-10", "disk dolu", today);
        Assert.Equal(BackupHealthLevel.Failed, failed.Level);
        Assert.Contains("disk dolu", failed.Message);
    }

    [Fact]
    public void WorkModeGuardKeepsTheMainPcAndTerminalRoles()
    {
        var appData = TempDir();
        // Data counts as initialized only once pgdata/PG_VERSION exists.
        Assert.False(WorkModeGuard.PgDataInitialized(appData));
        Directory.CreateDirectory(Path.Combine(appData, "pgdata"));
        File.WriteAllText(Path.Combine(appData, "pgdata", "PG_VERSION"), "15");
        Assert.True(WorkModeGuard.PgDataInitialized(appData));

        // Null means the change is allowed and non-null means it is refused; the inline comments
        // tie a true third argument to existing data.
        Assert.Null(WorkModeGuard.ValidateModeChange("Host", "Host", true, false));
        // Standalone to Host needs isPatron true.
        Assert.NotNull(WorkModeGuard.ValidateModeChange("Standalone", "Host", true, isPatron: false));
        Assert.Null(WorkModeGuard.ValidateModeChange("Standalone", "Host", true, true));
        Assert.Null(WorkModeGuard.ValidateModeChange("Host", "Standalone", true, true));
        Assert.Null(WorkModeGuard.ValidateModeChange("Standalone", "Client", false, true)); // yeni kurulum terminal olabilir
        Assert.NotNull(WorkModeGuard.ValidateModeChange("Host", "Client", true, true));    // verisi olan ana bilgisayar olamaz
        // Client back to Standalone is refused here even with isPatron true.
        Assert.NotNull(WorkModeGuard.ValidateModeChange("Client", "Standalone", false, true));
        // Switching to Client is allowed only when no data exists.
        Assert.True(WorkModeGuard.CanSwitchToClient("Standalone", false));
        Assert.False(WorkModeGuard.CanSwitchToClient("Standalone", true));
    }
}
