using System;
using System.IO;
using System.Text.Json;

namespace CybeZa.WPF.Services;

/// <summary>
/// Multi-user local state: saving two settings at once used to race on a shared temp
/// file. Cross-process (two stations on one folder) still last-writer-wins — that
/// needs a file lock; single-station use never hits it.
/// </summary>
public static class SettingsService
{
    /// <summary>Overrides the settings folder when set.</summary>
    internal static string? SettingsDirOverride;

    private static readonly string DefaultSettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KirtasiyeApp");
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    /// <summary>
    /// One lock for Load and Save keeps threads from sharing the single .tmp path; it does nothing
    /// across processes.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Read on every access, so setting the override redirects later loads and saves.
    /// </summary>
    private static string SettingsDir => SettingsDirOverride ?? DefaultSettingsDir;
    private static string SettingsPath => Path.Combine(SettingsDir, "settings.json");

    /// <summary>Parse failure detail (backup path) the caller must surface once.</summary>
    public static string? LoadFailureNote { get; private set; }
    /// <summary>Last persist failure; null when the last save landed on disk.</summary>
    public static string? LastSaveError { get; private set; }

    public static AppSettings Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                // An unreadable file is parked as evidence, then reported — the caller
                // decides when to show it.
                LoadFailureNote = $"Ayarlar dosyası okunamadı ({ex.Message}); varsayılanlarla açıldı, bozuk dosya kenara kaydedildi.";
                // Moving the bad file aside means the next Save writes a fresh file.
                try { File.Move(SettingsPath, SettingsPath + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
                catch { /* best effort */ }
            }
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                var tmp = SettingsPath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(settings, WriteOptions));
                // File.Replace needs an existing target, so the first save moves instead; either
                // way the old file stays whole until the new text is fully written.
                if (File.Exists(SettingsPath)) File.Replace(tmp, SettingsPath, null);
                else File.Move(tmp, SettingsPath);
                // Cleared only once the new file is in place.
                LastSaveError = null;
            }
            catch (Exception ex) { LastSaveError = ex.Message; }   // non-fatal: app keeps defaults; caller may surface
        }
    }
}
