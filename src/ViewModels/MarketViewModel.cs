/*
 * Runs the marketplace tab, where showcase rows come from a sync service and orders come from a
 * market client rebuilt from saved settings on every order action. Refresh reloads the settings to
 * decide whether a connection exists and reloads the showcase, and the stock-sync and removal
 * commands call it after their request. Fetching, confirming and rejecting orders bypass the sync
 * service and touch only the Orders list. The sync, removal and fetch commands reset IsBusy in
 * finally blocks, so it clears even when a call throws.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Market;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Pazaryeri sekmesi: bağlantı durumu (Ayarlar'a git), vitrin (stok gönder /
/// vitrinden kaldır) ve satıcıya gelen siparişler (yenile / kabul / reddet).
/// </summary>
public partial class MarketViewModel : BaseViewModel
{
    private readonly MarketSyncService _sync;

    public ObservableCollection<MarketShowcaseRow> Showcase { get; } = new();
    public ObservableCollection<MarketOrder> Orders { get; } = new();

    /// <summary>Bağlantı kurulmamışsa boş-durum CTA'sı gösterilir.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotConfigured))]
    private bool _isConfigured;

    public bool IsNotConfigured => !IsConfigured;

    [ObservableProperty] private MarketShowcaseRow? _selectedShowcase;
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showcaseEmpty;

    /// <summary>Henüz sipariş çekilmediyse ("Siparişleri Getir") boş-durum gösterilir.</summary>
    [ObservableProperty] private bool _ordersEmpty = true;

    public MarketViewModel()
    {
        // Sync servisi pazaryeri sipariş istemcisinden bağımsız
        // (onu "Siparişleri Getir" kurar).
        _sync = MarketSyncService.CreateDefault();
        Refresh();
    }

    /// <summary>
    /// Settings are read anew on each call, so a URL changed in Settings takes effect without
    /// recreating the view model. A blank or whitespace URL yields null.
    /// </summary>
    private static MarketService? BuildMarket()
    {
        var s = SettingsService.Load();
        return !string.IsNullOrWhiteSpace(s.MarketUrl)
            ? new MarketService(s.MarketUrl, s.MarketApiKey, null)
            : null;
    }

    private void Refresh()
    {
        var s = SettingsService.Load();
        // Only the URL decides this; an empty API key still counts as configured.
        IsConfigured = !string.IsNullOrWhiteSpace(s.MarketUrl);
        Showcase.Clear();
        // When not configured the showcase stays cleared, so ShowcaseEmpty ends up true.
        if (IsConfigured)
            foreach (var r in _sync.GetShowcase()) Showcase.Add(r);
        ShowcaseEmpty = Showcase.Count == 0;
    }

    [RelayCommand]
    private void GoToSettings() => ShellNav.OpenSettings?.Invoke();

    /// <summary>
    /// Ürün ekleme Ürünler ekranından yapılır; kullanıcıya yol gösterilir.
    /// </summary>
    [RelayCommand]
    private void AddProduct() =>
        Info = "Ürünler ekranında sağ tık → sytato.market'e Ekle";

    [RelayCommand]
    private async Task SyncStocksAsync()
    {
        IsBusy = true;
        Info = "";
        try
        {
            var r = await _sync.SyncStocksAsync();
            // For example, Ok with Updated 3 gives "✓ 3 ürün güncellendi", Ok with 0 gives the
            // no-change message, and any other non-NotConfigured status shows the returned error
            // text.
            Info = r.Status switch
            {
                MarketSyncStatus.Ok => r.Updated > 0
                    ? $"✓ {r.Updated} ürün güncellendi"
                    : "Güncellenecek stok değişikliği yok",
                MarketSyncStatus.NotConfigured => "Pazaryeri bağlantısı kurulu değil.",
                _ => "✗ " + r.Error,
            };
            // Runs after every outcome, including errors, so the showcase reflects the service's
            // current state.
            Refresh();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RemoveFromMarketAsync()
    {
        // With no row selected the command does nothing and leaves Info unchanged.
        if (SelectedShowcase == null) return;
        IsBusy = true;
        try
        {
            var r = await _sync.RemoveFromMarketAsync(SelectedShowcase.ProductId);
            Info = r.Status == MarketSyncStatus.Ok ? "✓ Vitrinden kaldırıldı" : "✗ " + r.Error;
            Refresh();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RefreshOrdersAsync()
    {
        var market = BuildMarket();
        // Returns before IsBusy is set, so a missing connection never shows a busy state.
        if (market == null) { Info = "Pazaryeri bağlantısı kurulu değil."; return; }
        IsBusy = true;
        try
        {
            var (ok, list, err) = await market.GetNewOrdersAsync();
            // The list is cleared before ok is checked, so a failed fetch empties the orders and
            // sets OrdersEmpty.
            Orders.Clear();
            if (ok) foreach (var o in list) Orders.Add(o);
            else Info = "✗ " + err;
            OrdersEmpty = Orders.Count == 0;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task ConfirmOrderAsync(MarketOrder order) => ChangeOrderStatusAsync(order, "confirmed");

    [RelayCommand]
    private Task RejectOrderAsync(MarketOrder order) => ChangeOrderStatusAsync(order, "rejected");

    /// <summary>
    /// IsBusy is not touched here, and a missing connection returns without any message.
    /// </summary>
    private async Task ChangeOrderStatusAsync(MarketOrder order, string status)
    {
        var market = BuildMarket();
        if (market == null) return;
        var (ok, err) = await market.SetOrderStatusAsync(order.Id, status);
        // The order leaves the local list only after the server accepts the new status; on failure
        // it stays and the error is shown.
        if (ok) { Orders.Remove(order); OrdersEmpty = Orders.Count == 0; }
        else Info = "✗ " + err;
    }

    [RelayCommand]
    private void CopyPhone(MarketOrder order)
    {
        // Clipboard exceptions are swallowed, so a failed copy gives no feedback.
        try { Clipboard.SetText(order.Phone); } catch { }
    }
}
