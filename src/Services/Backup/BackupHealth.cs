/*
 * Turns the stored last-backup date and last error into a warning level and a user message. A
 * recorded error outranks any date check, so a failed run is reported even when the date is
 * recent.
 */
namespace CybeZa.WPF.Services.Backup;

/// <summary>Yedek durumu; Ok (varsayılan) uyarı yok demektir.</summary>
public enum BackupHealthLevel { Ok, Never, Stale, Failed }

public record BackupHealthStatus(BackupHealthLevel Level, string? Message);

public static class BackupHealth
{
    public const int StaleAfterDays = 3;

    public static BackupHealthStatus Evaluate(
        string? lastBackupDate, string? lastBackupError, DateTime today,
        int staleAfterDays = StaleAfterDays)
    {
        if (!string.IsNullOrWhiteSpace(lastBackupError))
            return new(BackupHealthLevel.Failed, Strings.Son_yedekleme_basarisiz + lastBackupError.Trim() + Strings.Simdi_Yedekle_ile_yeniden_alin);

        // A missing, blank or non-yyyy-MM-dd date counts as never backed up. Parsing is
        // culture-invariant, so the stored format must match exactly.
        if (!DateTime.TryParseExact(lastBackupDate, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var last))
            return new(BackupHealthLevel.Never, Strings.Henuz_yedek_alinmamis);

        var days = (today.Date - last.Date).Days;
        // Only calendar dates count, and the limit is inclusive. With the default of 3, a backup
        // three days old is Ok and four days old is Stale. A future date gives negative days and
        // is Ok.
        return days > staleAfterDays
            ? new(BackupHealthLevel.Stale, Strings.Son_yedek + days + Strings.gun_once_alindi_her_gun_alinmali)
            : new(BackupHealthLevel.Ok, null);
    }
}
