/*
 * Plain data records and an enum that carry the values for a heartbeat build, one JSON
 * ad-impression entry, and the status of a pulse attempt.
 */
using System;
using System.Text.Json.Serialization;

namespace CybeZa.WPF.Services.Fleet;

/// <summary>
/// The two JSON fields arrive as already-serialized strings; the last three parameters default to
/// null, so callers may omit them.
/// </summary>
internal record FleetHeartbeatBuildInputs(
    string      AppVersion,
    string      OsVersion,
    string      Role,
    int         TerminalsConnected,
    Guid?       ShopId,
    DateTimeOffset? LastBackupAt,
    long?       LastBackupBytes,
    bool?       LastBackupOk,
    DateOnly    Today,
    int         SalesCount,
    int?        StartupMs,
    int?        CrashQueueDepth,
    string      AdImpressionsJson,
    string      AnnouncementDismissedJson,
    string?     Sector       = null,
    string?     BusinessName = null,
    string?     MachineName  = null);

// Wire format for each entry inside the ad_impressions_json column
internal record FleetAdImpressionEntry(
    [property: JsonPropertyName("imp")] int Imp,
    [property: JsonPropertyName("clk")] int Clk,
    [property: JsonPropertyName("date")] string Date);

/// <summary>
/// Error defaults to null, so a result can carry a status alone.
/// </summary>
internal record FleetPulseResult(FleetPulseStatus Status, string? Error = null);

internal enum FleetPulseStatus { Ok, Failed, NotConfigured, SkippedClientMode }
