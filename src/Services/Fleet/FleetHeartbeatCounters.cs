/*
 * Immutable day-stamped record: sales count plus optional StartupMs and CrashQueueDepth values.
 */
using System;

namespace CybeZa.WPF.Services.Fleet;

internal record FleetHeartbeatCounters(
    DateOnly Date, int SalesCount,
    int? StartupMs, int? CrashQueueDepth);
