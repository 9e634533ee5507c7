/*
 * Copies a PostgreSQL runtime bundle into a per-user local application data folder and records the
 * deployed version in a VERSION.txt sentinel in the target root. EnsureDeployed reads the target
 * sentinel and the source version, then asks DecideDeploy whether to proceed. Only on Deploy with
 * the service stopped does it wipe the target and copy bin, lib, help, share and the sample config
 * from the folder above the source bin. The sentinel is written last. PgDeployResult reports the
 * target bin path, whether copying happened, and whether the service must be stopped first.
 */
using System;
using System.Diagnostics;
using System.IO;
using CybeZa.WPF.Services.Diagnostics;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// PostgreSQL çalışma zamanını yerel uygulama verisi altındaki
/// <c>Runtime\PgBundle\</c> klasörüne kopyalar.
/// </summary>
public static class PgRuntimeDeployer
{
    public static string DefaultTargetRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "PelmeDex", @"Runtime\PgBundle");

    /// <summary>
    /// This name is used twice: as the sidecar in the source bundle root, and as the sentinel in
    /// the target root.
    /// </summary>
    internal const string VersionSentinelFile = "VERSION.txt";

    internal static string? TryReadPgBundleVersion(string binDir)
    {
        try
        {
            var exe = Path.Combine(binDir, "postgres.exe");
            if (File.Exists(exe))
            {
                // The file version of postgres.exe takes precedence; an empty value falls through
                // to the sidecar file.
                var v = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }

            // postgres.exe sürümü okunamazsa üst klasördeki sürüm dosyasına bakılır.
            var parent = Path.GetDirectoryName(binDir);
            // GetDirectoryName returns null when binDir is a root path, so no sidecar is looked
            // for.
            if (parent != null)
            {
                var sidecar = Path.Combine(parent, VersionSentinelFile);
                if (File.Exists(sidecar))
                {
                    var line = File.ReadAllText(sidecar).Trim();
                    if (line.Length > 0)
                        return line;
                }
            }

            return null;
        }
        catch
        {
            // Any I/O error yields null. DecideDeploy treats null as an unknown source and skips
            // whenever a sentinel already exists.
            return null;
        }
    }

    /// <summary>
    /// Trace: sentinel "16.2" and source "16.4" both parse and 16.4 &gt; 16.2, so the result is
    /// Deploy; reversed, it is Skip. A single-part value such as "16" fails Version.TryParse, so
    /// the comparison falls to case-insensitive text equality.
    /// </summary>
    internal static DeployDecision DecideDeploy(bool sentinelExists, string? sentinel, string? sourceVersion)
    {
        // Hedefte sentinel yok: ilk kurulum veya bozuk/silinmiş hedef — her zaman kur.
        if (!sentinelExists) return DeployDecision.Deploy;
        // Kaynak sürüm hiç okunamadı: eldekini bilinmeyen bir paketle değiştirmiyoruz — atla.
        if (string.IsNullOrWhiteSpace(sourceVersion)) return DeployDecision.Skip;
        // Sentinel var ama boş/whitespace: hedefin sürümü bilinmiyor — kur.
        if (string.IsNullOrWhiteSpace(sentinel)) return DeployDecision.Deploy;
        string hedef = sentinel.Trim(), kaynak = sourceVersion.Trim();
        // Sayısal sürümler sıralı karşılaştırılır; yalnızca daha yeni kaynak kurulur (downgrade Skip).
        if (Version.TryParse(hedef, out var hv) && Version.TryParse(kaynak, out var kv))
            return kv > hv ? DeployDecision.Deploy : DeployDecision.Skip;
        // Alfasayısal: büyük/küçük harf duyarsız eşitlik.
        return !string.Equals(hedef, kaynak, StringComparison.OrdinalIgnoreCase)
            ? DeployDecision.Deploy
            : DeployDecision.Skip;
    }

    /// <summary>
    /// Hedef yoksa veya kaynak sürüm daha yeniyse <paramref name="sourceBinDir"/> paketini hedefe kopyalar.
    /// Servis çalışıyorsa kopyalamaz, durdurulması gerektiğini bildirir.
    /// </summary>
    public static PgDeployResult EnsureDeployed(string sourceBinDir, bool serviceRunning)
        => EnsureDeployed(sourceBinDir, serviceRunning, DefaultTargetRoot);

    internal static PgDeployResult EnsureDeployed(string sourceBinDir, bool serviceRunning, string target)
    {
        string bin = Path.Combine(target, "bin");
        string sentinel = Path.Combine(target, VersionSentinelFile);

        // The raw text is passed on as-is; DecideDeploy does the trimming.
        string? currentVersion = File.Exists(sentinel) ? File.ReadAllText(sentinel) : null;
        string? sourceVersion = TryReadPgBundleVersion(sourceBinDir);

        // The skip check comes before the service check, so a running service is reported only
        // when an update would otherwise happen.
        if (DecideDeploy(File.Exists(sentinel), currentVersion, sourceVersion) == DeployDecision.Skip)
            return new PgDeployResult(bin, false, false);

        if (serviceRunning)
            return new PgDeployResult(bin, false, true);

        // ownerDir is the bundle root holding bin and its sibling folders.
        string ownerDir = Path.GetDirectoryName(sourceBinDir)
            ?? throw new InvalidOperationException("Beklenmeyen PG bin yolu: " + sourceBinDir);

        // The whole target is removed so files dropped from the new bundle do not linger. This
        // also deletes the sentinel, so an interrupted copy leaves none and the next run deploys
        // again.
        if (Directory.Exists(target))
            Directory.Delete(target, true);
        Directory.CreateDirectory(target);

        // Subfolders missing from the source are skipped without error.
        string[] subDirs = { "bin", "lib", "help", "share" };
        foreach (var sub in subDirs)
        {
            string src = Path.Combine(ownerDir, sub);
            if (Directory.Exists(src))
                CopyDirectory(src, Path.Combine(target, sub));
        }

        string[] rootFiles = { "postgresql.conf.sample" };
        foreach (var rf in rootFiles)
        {
            string src = Path.Combine(ownerDir, rf);
            if (File.Exists(src))
                File.Copy(src, Path.Combine(target, rf), true);
        }

        // If deployment ran with an unreadable source, "unknown" is stored. Later, a readable
        // source version will not parse against it and will differ as text, so it triggers a
        // redeploy.
        File.WriteAllText(sentinel, sourceVersion ?? "unknown");
        CrashReporter.LogNote($"PG şablonu hedefe konuldu: {target} (versiyon {sourceVersion ?? "?"}).");
        return new PgDeployResult(bin, true, false);
    }

    /// <summary>
    /// Copies recursively, overwriting existing files.
    /// </summary>
    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);

        foreach (var d in Directory.EnumerateDirectories(src))
            CopyDirectory(d, Path.Combine(dst, Path.GetFileName(d)));
    }
}
