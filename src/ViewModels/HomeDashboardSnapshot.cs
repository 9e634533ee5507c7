using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>Ana sayfa panosunun ham verisi (UI thread'inden bağımsız taşınır).</summary>
public sealed record HomeDashboardSnapshot(
    decimal TodayRevenue,
    int TodaySaleCount,
    decimal TodayCollections,
    List<TodoRow> Tasks,
    int CriticalStockCount,
    decimal OpenCreditTotal);
