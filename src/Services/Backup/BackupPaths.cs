/*
 * Picks the backup folder: a trimmed user setting when one is given, otherwise a subfolder under
 * roaming application data.
 */
namespace CybeZa.WPF.Services.Backup;

public static class BackupPaths
{
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     Program.AppFolderName, AppSettings.BackupSubFolder);

    public static string ResolveFolder(string? setting) =>
        string.IsNullOrWhiteSpace(setting) ? DefaultFolder : setting.Trim();
}
