using System;
using System.Collections.Generic;

namespace CybeZa.WPF.Services.Fleet;

/// <summary>Heartbeat request body sent by a terminal.</summary>
internal record FleetHeartbeatReq(
        string AppVersion,
        string OsVersion,
        string Role,
        int TerminalsConnected,
        Guid? ShopId,
        DateTimeOffset? LastBackupAt,
        long? LastBackupBytes,
        bool? LastBackupOk,
        FleetHeartbeatCounters Counters,
        List<FleetAdEvent> AdEvents,
        List<long> DismissedAnnouncements,
        string? Sector = null,
        string? BusinessName = null,
        string? MachineName = null);

/// <summary>An operator broadcast shown on the terminal.</summary>
internal record FleetAnnouncement(long Id, string Title, string Body, string Severity);

/// <summary>Server-advertised update control: channel, rollout percentage and hold flag.</summary>
internal record FleetUpdateInstruction(string? Channel, int RolloutPct, bool Hold);

/// <summary>
/// An ad placement sent to the terminal. Title, Size, ButtonText and Frequency default to null, so
/// callers passing only the first five values still compile, and DailyCap may itself be null.
/// </summary>
internal record FleetAd(long Id, string Placement, string ImageUrl, string ClickUrl, int? DailyCap, string? Title = null, string? Size = null, string? ButtonText = null, string? Frequency = null);
