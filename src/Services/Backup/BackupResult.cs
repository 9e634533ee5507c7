namespace CybeZa.WPF.Services.Backup;

/// <summary>
/// Yedekleme işlemleri için basit sonuç yapısı.
/// </summary>
public record BackupResult(bool Ok, string? Path, string? Error, string? Warning = null);
