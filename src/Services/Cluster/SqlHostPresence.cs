/*
 * SQL text for a one-row heartbeat table. Upsert inserts or refreshes row 1 with now() and the @v
 * version, SelectAgeSeconds reads now() minus beat_at, and Clear deletes the row.
 */
namespace CybeZa.WPF.Services.Cluster;

/// <summary>host_presence tablosunun (tek satır, id = 1) SQL cümleleri.</summary>
public static class SqlHostPresence
{
    public const string AppVersionParam = "v";
    public const string SelectAgeSeconds = "SELECT now() - beat_at FROM host_presence WHERE id = 1";
    public const string Upsert = "INSERT INTO host_presence (id, beat_at, app_version) VALUES (1, now(), @v) " +
                                 "ON CONFLICT (id) DO UPDATE SET beat_at = now(), app_version = EXCLUDED.app_version";
    public const string Clear = "DELETE FROM host_presence WHERE id = 1";
}
