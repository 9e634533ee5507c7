namespace CybeZa.WPF.Services.Market;

public record MarketPushResult(MarketSyncStatus Status, int Pushed, int SkippedServices, string? Error);
public record MarketStockSyncResult(MarketSyncStatus Status, int Updated, string? Error);
public record MarketShowcaseRow(int ProductId, string? Name, decimal Price, int Stock, string? PushedAt);
