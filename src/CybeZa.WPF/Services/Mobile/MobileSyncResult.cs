namespace CybeZa.WPF.Services.Mobile;

public record MobileSyncResult(
    MobileSyncStatus Status,
    int PushedDays,
    string? Error);
