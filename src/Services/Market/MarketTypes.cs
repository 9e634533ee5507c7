/*
 * Immutable records pair a MarketSyncStatus with counts and an optional Error that defaults to
 * null, plus a product row with price, stock and PushedAt kept as text.
 */
namespace CybeZa.WPF.Services.Market;

public record MarketPushResult(MarketSyncStatus Status, int Pushed, int SkippedServices, string? Error = null);
public record MarketStockSyncResult(MarketSyncStatus Status, int Updated, string? Error = null);
public enum MarketSyncStatus { Ok, Failed, NotConfigured }
public record MarketShowcaseRow(int ProductId, string? Name, decimal Price, int Stock, string? PushedAt);
