/*
 * Carries a mobile sync outcome: its status, how many days were pushed, and optional error text.
 */
namespace CybeZa.WPF.Services.Mobile;

public record MobileSyncResult(
    MobileSyncStatus Status,
    int PushedDays,
    string? Error = null);

public enum MobileSyncStatus { Ok, Failed, NotConfigured, SkippedClientMode }
