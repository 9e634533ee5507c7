/*
 * Tests startup steps: recovering a corrupt settings file, the EULA version check, editing
 * PostgreSQL files to allow LAN access, returning from a server command, the host login sequence,
 * the terminal's host heartbeat check, and moving legacy SQLite data. Database tests open a fresh
 * PostgreSQL database through TestDb, so each runs on its own schema. Static overrides such as
 * SettingsService.SettingsDirOverride are cleared in finally so later tests use the normal paths.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Cluster;
using Microsoft.Data.Sqlite;
using Npgsql;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Legal;

namespace CybeZa.WPF.Tests;

public class StartupTests
{
    /// <summary>
    /// Each call creates a new, uniquely named directory under the system temp folder; nothing here
    /// deletes it.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("cybeza-").FullName;

    [Fact]
    public void CorruptSettingsFileIsParkedAndNoted()
    {
        var dir = TempDir();
        // Points the static SettingsService at the temp directory; the finally block clears it so
        // other tests read the default location.
        SettingsService.SettingsDirOverride = dir;
        try
        {
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{ bozuk");
            // Unparseable JSON does not throw: Load returns defaults (WorkMode "Standalone"), sets
            // LoadFailureNote and moves the bad file to exactly one settings.json.bak-* copy.
            var s = SettingsService.Load();
            Assert.Equal("Standalone", s.WorkMode);
            Assert.NotNull(SettingsService.LoadFailureNote);
            Assert.Single(Directory.GetFiles(dir, "settings.json.bak-*"));

            s.StoreName = "Kırtasiye";
            // After recovery, Save writes a file that Load can read back, so the parked backup
            // does not block later saves.
            SettingsService.Save(s);
            Assert.Equal("Kırtasiye", SettingsService.Load().StoreName);
        }
        finally { SettingsService.SettingsDirOverride = null; }
    }

    [Fact]
    public void EulaIsAskedUnlessTheAcceptedVersionIsCurrentOrNotMateriallyOlder()
    {
        // Only the current version skips the prompt; an empty accepted version must be asked, and
        // neither an empty version nor "1.0" may be carried forward silently.
        Assert.False(LegalText.NeedsAcceptance(LegalText.CurrentVersion));
        Assert.True(LegalText.NeedsAcceptance(""));
        Assert.False(LegalText.CanSilentlyUpgrade(""));
        Assert.False(LegalText.CanSilentlyUpgrade("1.0"));
    }

    [Fact]
    public void LanAccessEditsConfAndHbaAndIsUndone()
    {
        var pgData = TempDir();
        // The non-default port line is there to prove that toggling LAN access leaves unrelated
        // settings untouched.
        File.WriteAllText(Path.Combine(pgData, "postgresql.conf"), "port = 5433\nlisten_addresses = 'localhost'\n");
        File.WriteAllText(Path.Combine(pgData, "pg_hba.conf"), "local all all scram-sha-256\n");

        // Enabling rewrites listen_addresses to '*' and appends a samenet rule to pg_hba.conf.
        PgServerManager.SetLanConfig(pgData, true);
        var conf = File.ReadAllLines(Path.Combine(pgData, "postgresql.conf"));
        // Exactly one listen_addresses line remains, so the localhost line is replaced rather than
        // a second one added.
        Assert.Equal(new[] { "listen_addresses = '*'" }, conf.Where(l => l.StartsWith("listen_addresses")));
        Assert.Contains(File.ReadAllLines(Path.Combine(pgData, "pg_hba.conf")), l => l.Contains("samenet"));

        PgServerManager.SetLanConfig(pgData, true); // iki kez açmak satırı çoğaltmaz
        Assert.Single(File.ReadAllLines(Path.Combine(pgData, "pg_hba.conf")), l => l.Contains("samenet"));

        // Disabling restores localhost and removes the samenet rule, while the port line survives
        // both edits.
        PgServerManager.SetLanConfig(pgData, false);
        Assert.Contains("listen_addresses = 'localhost'", File.ReadAllLines(Path.Combine(pgData, "postgresql.conf")));
        Assert.DoesNotContain(File.ReadAllLines(Path.Combine(pgData, "pg_hba.conf")), l => l.Contains("samenet"));
        Assert.Contains("port = 5433", File.ReadAllLines(Path.Combine(pgData, "postgresql.conf")));
    }

    [Fact]
    public void ServerCommandReturnsWhenItExitsThoughTheServerItStartedHoldsTheOutput()
    {
        // pg_ctl start gibi: başlattığı süreç çıkış borusunu açık tutar
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The background sleep inherits stdout and keeps the pipe open for 30 seconds, but sh
        // exits at once with code 0. Run must return when the process exits and not wait for the
        // pipe to close or for the 20000 limit; the 10-second bound below catches either wait.
        Assert.Equal(0, PgServerManager.Run("sh", "-c \"sleep 30 & echo hazir\"", 20_000).Code);
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10));
    }

    /// <summary>Ana bilgisayar girişi, LoginViewModel.TryConnectHost'un çağırdığı sırayla (sunucu başlatma hariç).</summary>
    [Fact]
    public void HostLoginCreatesTheDatabaseSchemaAndDefaultAdmin()
    {
        var server = new NpgsqlConnectionStringBuilder(TestDb.Server);
        // A random eight-character suffix gives each run its own database name.
        var db = "t_login_" + Guid.NewGuid().ToString("N")[..8];
        PgServerManager.EnsureDatabase(server.Port, server.Username!, server.Password!, db, null);
        // Calling EnsureDatabase again on an existing database must not fail, as on a second start
        // of the program.
        PgServerManager.EnsureDatabase(server.Port, server.Username!, server.Password!, db, null); // ikinci açılış
        var cs = PgServerManager.BuildConnectionString(server.Host!, server.Port, server.Username!, server.Password!, db);

        DbInitializer.Initialize(cs, false, true);
        // The context is built without the cs string, so this step depends on process-wide
        // configuration rather than on the database created above.
        var users = new UserService(() => new EczaDbContext());
        users.EnsureDefaultAdmin();
        // The second call must not add another admin; Assert.Single below fails otherwise.
        users.EnsureDefaultAdmin();

        var admin = Assert.Single(users.GetAll(false));
        Assert.Equal("sytato", admin.Name);
        Assert.True(users.VerifyPassword(admin.Id, "sytato"));
        Assert.False(users.VerifyPassword(admin.Id, "yanlis"));
        Assert.True(users.IsDefaultAdminPasswordUnchanged());
    }

    [Fact]
    public void TerminalPreflightRefusesAHostWhoseHeartbeatIsStale()
    {
        var cs = TestDb.CreateEmpty();
        DbInitializer.Initialize(cs, false, false);
        // The database was just created and nothing has beaten yet, so no host counts as alive.
        Assert.False(HostPresenceService.IsHostAlive(cs)); // nabız yok

        HostPresenceService.Beat(cs, "1.0.0");
        Assert.True(HostPresenceService.IsHostAlive(cs));

        using (var c = new NpgsqlConnection(cs))
        {
            c.Open();
            // Moving the heartbeat five minutes into the past must count as stale, so the liveness
            // window is shorter than that.
            new NpgsqlCommand("UPDATE host_presence SET beat_at = now() - interval '5 minutes'", c).ExecuteNonQuery();
        }
        Assert.False(HostPresenceService.IsHostAlive(cs));
    }

    [Fact]
    public void OldSqliteDataIsMovedAndABadTableDoesNotLoseTheOthers()
    {
        var file = Path.Combine(TempDir(), "pelmedex.db");
        using (var lite = new SqliteConnection("Data Source=" + file))
        {
            lite.Open();
            var cmd = lite.CreateCommand();
            // The products rows are valid, including one with a NULL barcode. The customers
            // balance is non-numeric text, so that table is meant to fail while products still
            // move.
            cmd.CommandText = """
                CREATE TABLE products (id INTEGER PRIMARY KEY, name TEXT, barcode TEXT, quantity INTEGER, is_active INTEGER);
                INSERT INTO products VALUES (7, 'Defter', '8690000000017', 12, 1), (9, 'Kalem', NULL, 3, 1);
                CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT, current_balance TEXT);
                INSERT INTO customers VALUES (1, 'Ayşe', 'yüz lira');
                """;
            cmd.ExecuteNonQuery();
        }
        // Clearing the pools releases the SQLite file handle before the migrator opens the same
        // file.
        SqliteConnection.ClearAllPools();

        // Analyze only counts rows; nothing is written yet.
        var preview = LegacyMigrator.Analyze(file);
        Assert.Equal(2, preview.ProductCount);

        var cs = TestDb.CreateEmpty();
        DbInitializer.Initialize(cs, false, false);
        // Migrate handles each table on its own: failures are collected in Failed and do not roll
        // back tables that succeeded.
        var result = LegacyMigrator.Migrate(file, cs);

        Assert.Contains(result.Failed, f => f.StartsWith("customers"));
        Assert.Equal(2, result.Migrated.Single(t => t.Table == "products").RowCount);
        using var db = new EczaDbContext(cs);
        Assert.Equal(new[] { "Defter", "Kalem" }, db.Products.OrderBy(p => p.Id).Select(p => p.Name).ToArray());
        db.Products.Add(new CybeZa.WPF.Data.Entities.Product { Name = "Yeni" });
        db.SaveChanges(); // kimlik sayacı taşınan en büyük id'den devam eder
        // The largest migrated id is 9, so a new id above 9 shows the identity sequence was moved
        // past the imported rows instead of restarting.
        Assert.True(db.Products.Single(p => p.Name == "Yeni").Id > 9);
    }
}
