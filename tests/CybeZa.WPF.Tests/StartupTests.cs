using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Legal;

namespace CybeZa.WPF.Tests;

public class StartupTests
{
    private static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "cybeza-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void CorruptSettingsFileIsParkedAndNoted()
    {
        var dir = TempDir();
        SettingsService.SettingsDirOverride = dir;
        try
        {
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{ bozuk");
            var s = SettingsService.Load();
            Assert.Equal("Standalone", s.WorkMode);
            Assert.NotNull(SettingsService.LoadFailureNote);
            Assert.Single(Directory.GetFiles(dir, "settings.json.bak-*"));

            s.StoreName = "Kırtasiye";
            SettingsService.Save(s);
            Assert.Equal("Kırtasiye", SettingsService.Load().StoreName);
        }
        finally { SettingsService.SettingsDirOverride = null; }
    }

    [Fact]
    public void EulaIsAskedUnlessTheAcceptedVersionIsCurrentOrNotMateriallyOlder()
    {
        Assert.False(LegalText.NeedsAcceptance(LegalText.CurrentVersion));
        Assert.True(LegalText.NeedsAcceptance(""));
        Assert.False(LegalText.CanSilentlyUpgrade(""));
        Assert.False(LegalText.CanSilentlyUpgrade("1.0"));
    }

    [Fact]
    public void LanAccessEditsConfAndHbaAndIsUndone()
    {
        var pgData = TempDir();
        File.WriteAllText(Path.Combine(pgData, "postgresql.conf"), "port = 5433\nlisten_addresses = 'localhost'\n");
        File.WriteAllText(Path.Combine(pgData, "pg_hba.conf"), "local all all scram-sha-256\n");

        PgServerManager.SetLanConfig(pgData, true);
        var conf = File.ReadAllLines(Path.Combine(pgData, "postgresql.conf"));
        Assert.Equal(new[] { "listen_addresses = '*'" }, conf.Where(l => l.StartsWith("listen_addresses")));
        Assert.Contains(File.ReadAllLines(Path.Combine(pgData, "pg_hba.conf")), l => l.Contains("samenet"));

        PgServerManager.SetLanConfig(pgData, true); // iki kez açmak satırı çoğaltmaz
        Assert.Single(File.ReadAllLines(Path.Combine(pgData, "pg_hba.conf")), l => l.Contains("samenet"));

        PgServerManager.SetLanConfig(pgData, false);
        Assert.Contains("listen_addresses = 'localhost'", File.ReadAllLines(Path.Combine(pgData, "postgresql.conf")));
        Assert.DoesNotContain(File.ReadAllLines(Path.Combine(pgData, "pg_hba.conf")), l => l.Contains("samenet"));
        Assert.Contains("port = 5433", File.ReadAllLines(Path.Combine(pgData, "postgresql.conf")));
    }
}
