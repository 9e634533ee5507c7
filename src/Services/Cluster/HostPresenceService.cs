/*
 * Tracks whether the host machine is alive through a heartbeat row in PostgreSQL. The host upserts
 * the row on a timer, and other machines read the row's age, treating it as alive while it is
 * newer than the stale limit. StartHostBeat and StopHostBeat share static timer state and are
 * meant to be paired. Stopping waits for any running beat before the row is cleared. Read failures
 * are reported as not alive, while beat and clear failures are only logged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Npgsql;
using CybeZa.WPF.Services.Diagnostics;

namespace CybeZa.WPF.Services.Cluster;

public enum PresenceVerdict { Alive, Stale, NoHeartbeat }

public static class HostPresenceService
{
    static System.Threading.Timer? _hostBeatTimer;
    static string? _hostBeatConnectionString;

    public const int BeatIntervalSeconds = 30;
    public const int StaleAfterSeconds = 90;

    /// <summary>
    /// No row means NoHeartbeat; otherwise the limit is exclusive, so 89 seconds is Alive and
    /// exactly 90 is Stale.
    /// </summary>
    public static PresenceVerdict Decide(bool rowExists, TimeSpan age)
    {
        if (!rowExists) return PresenceVerdict.NoHeartbeat;
        return age < TimeSpan.FromSeconds(StaleAfterSeconds)
            ? PresenceVerdict.Alive : PresenceVerdict.Stale;
    }

    public static bool IsHostAlive(NpgsqlConnection conn)
    {
        // Any query error counts as not alive, so callers cannot tell a missing host from a broken
        // connection.
        try
        {
            using var cmd = new NpgsqlCommand(SqlHostPresence.SelectAgeSeconds, conn);
            // Any scalar that is not a TimeSpan, including no row at all, becomes null and is
            // treated as no heartbeat.
            var age = cmd.ExecuteScalar() is TimeSpan t ? t : (TimeSpan?)null;
            return Decide(rowExists: age.HasValue,
                          age: age ?? TimeSpan.Zero) == PresenceVerdict.Alive;
        }
        catch { return false; }
    }

    public static bool IsHostAlive(string connectionString)
    {
        try
        {
            using var conn = new NpgsqlConnection(connectionString);
            conn.Open();
            return IsHostAlive(conn);
        }
        catch { return false; }
    }

    /// <summary>
    /// Unlike ClearBeat, errors propagate here; the timer callback in StartHostBeat catches and
    /// logs them.
    /// </summary>
    public static void Beat(string connectionString, string appVersion)
    {
        using var conn = new NpgsqlConnection(connectionString);
        conn.Open();
        using var cmd = new NpgsqlCommand(SqlHostPresence.Upsert, conn);
        cmd.Parameters.AddWithValue(SqlHostPresence.AppVersionParam, appVersion);
        cmd.ExecuteNonQuery();
    }

    public static void ClearBeat(string connectionString)
    {
        try
        {
            using var conn = new NpgsqlConnection(connectionString);
            conn.Open();
            using var cmd = new NpgsqlCommand(SqlHostPresence.Clear, conn);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            CrashReporter.LogNote($"{Strings.Ana_bilgisayar_kaydi_temizlenemedi} {ex.Message}");
        }
    }

    public static void StartHostBeat(string connectionString, string appVersion)
    {
        // A second start while a timer exists is ignored, keeping the first connection string and
        // version.
        if (_hostBeatTimer != null) return;
        _hostBeatConnectionString = connectionString;
        // A due time of zero fires the first beat immediately, then every 30 seconds, giving three
        // beats per 90-second stale window.
        _hostBeatTimer = new System.Threading.Timer(
            _ =>
            {
                try { Beat(connectionString, appVersion); }
                catch (Exception ex) { CrashReporter.LogNote($"{Strings.Ana_bilgisayar_nabzi_atlandi} {ex.Message}"); }
            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(BeatIntervalSeconds));
    }

    public static void StopHostBeat()
    {
        // The field is cleared before disposal so a later StartHostBeat can create a new timer.
        // With no timer running, the row is left untouched.
        var timer = _hostBeatTimer;
        _hostBeatTimer = null;
        if (timer == null) return;
        // Dispose(WaitHandle) returns true when it will signal the handle once queued callbacks
        // finish. Waiting on it stops a late Beat from re-inserting the row after ClearBeat.
        using (var ticksDone = new System.Threading.ManualResetEvent(false))
            if (timer.Dispose(ticksDone)) ticksDone.WaitOne(); // süren nabız bitmeden kayıt silinmez
        var cs = _hostBeatConnectionString;
        if (cs != null) ClearBeat(cs);
    }
}
