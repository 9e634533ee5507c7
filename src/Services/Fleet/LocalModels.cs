/*
 * Turns locally stored app state into a heartbeat request body and trims ad-impression data, with
 * no I/O, so it can be tested in isolation. Build collects the scalar inputs, today's counters,
 * today's ad events and the dismissed announcement ids into one FleetHeartbeatReq. Ad impressions
 * arrive as a JSON object keyed by ad id, each entry holding a date, impression count and click
 * count. ClearTodaysAdImpressions uses the same date filter as Build, so it removes the entries
 * dated today.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CybeZa.WPF.Services.Fleet;

/// <summary>POST /api/version/heartbeat response body.</summary>
internal record FleetHeartbeatResp(
    string LicenseState,
    List<FleetAnnouncement> Announcements,
    FleetUpdateInstruction? Update,
    List<FleetAd>? Ads);

/// <summary>POST /api/version/register request body.</summary>
internal record FleetRegisterReq(
    string BusinessName,
    string MachineHash,
    string AppVersion,
    string OsVersion,
    string? Sector = null);

/// <summary>POST /api/version/register response body.</summary>
internal record FleetRegisterResp(
    System.Guid InstallId,
    string InstallKey);

/// <summary>
/// Pure builder — heartbeat request shaping logic'ini side-effect'sız test edilebilir
/// hale getirmek için çıkarılmış static helper.
/// </summary>
internal static class FleetHeartbeatBuilder
{
    public static FleetHeartbeatReq Build(FleetHeartbeatBuildInputs i)
    {
        var counters = new FleetHeartbeatCounters(i.Today, i.SalesCount, i.StartupMs, i.CrashQueueDepth);
        var events = ParseTodaysAdEvents(i.AdImpressionsJson, i.Today);
        var dismissed = ParseDismissed(i.AnnouncementDismissedJson);
        // Empty or whitespace sectors are sent as null rather than as blank text.
        var sector = string.IsNullOrWhiteSpace(i.Sector) ? null : i.Sector;
        return new FleetHeartbeatReq(
            i.AppVersion, i.OsVersion, i.Role, i.TerminalsConnected, i.ShopId,
            i.LastBackupAt, i.LastBackupBytes, i.LastBackupOk,
            counters, events, dismissed, sector, i.BusinessName, i.MachineName);
    }

    // Case-insensitive opts kullan ki property eşleşmeleri tutarlı olsun.
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads the impression JSON and returns events only for entries dated today. Example: key "42"
    /// with today's date, Imp 3 and Clk 1 gives FleetAdEvent(42, 3, 1), while key "abc" is skipped.
    /// </summary>
    private static List<FleetAdEvent> ParseTodaysAdEvents(string? adImpressionsJson, System.DateOnly today)
    {
        var result = new List<FleetAdEvent>();
        if (string.IsNullOrWhiteSpace(adImpressionsJson)) return result;
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, FleetAdImpressionEntry>>(adImpressionsJson, JsonOpts);
            if (dict is null) return result;
            // Entry dates are compared as exact yyyy-MM-dd strings, so any other date format never
            // matches.
            string todayStr = today.ToString("yyyy-MM-dd");
            foreach (var (key, entry) in dict)
            {
                if (entry is null) continue;
                if (entry.Date != todayStr) continue;
                if (!long.TryParse(key, out var adId)) continue;
                result.Add(new FleetAdEvent(adId, entry.Imp, entry.Clk));
            }
        }
        catch { return new List<FleetAdEvent>(); }
        return result;
    }

    private static List<long> ParseDismissed(string? dismissedJson)
    {
        // Expects a JSON array of numbers; blank, null or unparsable input becomes an empty list.
        if (string.IsNullOrWhiteSpace(dismissedJson)) return new List<long>();
        try { return JsonSerializer.Deserialize<List<long>>(dismissedJson, JsonOpts) ?? new List<long>(); }
        catch { return new List<long>(); }
    }

    /// <summary>
    /// Removes every entry dated today, including ones with non-numeric keys that Build skipped.
    /// Null entries and other dates are kept, and unparsable input is returned unchanged.
    /// </summary>
    public static string ClearTodaysAdImpressions(string? adImpressionsJson, System.DateOnly today)
    {
        if (string.IsNullOrWhiteSpace(adImpressionsJson)) return "";
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, FleetAdImpressionEntry>>(adImpressionsJson, JsonOpts);
            if (dict is null || dict.Count == 0) return adImpressionsJson;
            string todayStr = today.ToString("yyyy-MM-dd");
            var filtered = dict.Where(kv => kv.Value is null || kv.Value.Date != todayStr)
                               .ToDictionary(kv => kv.Key, kv => kv.Value);
            // When nothing is left, the result is an empty string rather than "{}".
            return filtered.Count == 0 ? "" : JsonSerializer.Serialize(filtered, JsonOpts);
        }
        catch { return adImpressionsJson; }
    }
}
