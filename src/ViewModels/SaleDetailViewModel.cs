/*
 * Backs the detail window for one sale-history row and its items. Commands open the return dialog,
 * cancel a return, open product views for SelectedItem, copy its barcode or name, and reprint.
 * Print chooses how to build the receipt from the row's InvoiceType. Cancelling a return needs two
 * consecutive clicks tracked by CancelArmed. Every other command except Close clears CancelArmed,
 * so the confirming click must come right after the first. RequestClose(true) tells the caller
 * that history changed.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Mobile;
using CybeZa.WPF.Services.Printing;
using CybeZa.WPF.Views.Products;
using CybeZa.WPF.Views.Sales;

namespace CybeZa.WPF.ViewModels;

public partial class SaleDetailViewModel : ObservableObject
{
    /// <summary>
    /// Loaded once in the constructor and used by Print for the receipt layout and printer name.
    /// </summary>
    private readonly AppSettings _settings;
    public SaleRow Sale { get; }
    public ObservableCollection<SaleItemRow> Items { get; } = [];

    /// <summary>Normal satış → iade butonuna anlam verir.</summary>
    public bool IsReturnable => Sale.InvoiceType == "sale";
    /// <summary>
    /// Only return invoices that are not already cancelled can be cancelled.
    /// </summary>
    public bool IsCancellableReturn => Sale.InvoiceType == "return" && !Sale.IsCancelled;

    [ObservableProperty] private SaleItemRow? _selectedItem;
    [ObservableProperty] private string _info;
    [ObservableProperty] private bool _cancelArmed;

    public event Action<bool>? RequestClose; // true = iade işlendi (geçmiş listesi yenilensin)

    public SaleDetailViewModel(SaleRow sale, List<SaleItemRow> items)
    {
        Sale = sale;
        foreach (var it in items) Items.Add(it);
        _settings = SettingsService.Load();
    }

    [RelayCommand]
    private void OpenReturn()
    {
        CancelArmed = false;
        // When ReturnWindow.Open reports true, the window closes with true so the history list
        // refreshes.
        if (ReturnWindow.Open(Sale.Id, Sale.SaleNo)) RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void CancelReturn()
    {
        // The first click only arms and warns; nothing is changed yet.
        if (!CancelArmed)
        {
            CancelArmed = true;
            Info = "İade iptal edilecek: stok geri düşer, para/borç kaydı ters çevrilir. Emin misiniz? Tekrar tıklayın.";
            return;
        }
        // Disarmed before the permission check, so a refused permission means starting again with
        // two clicks.
        CancelArmed = false;
        if (!Permissions.Ensure(Permission.Refund, "İade iptali"))
        {
            Info = "İade iptali için yetki/onay alınamadı.";
            return;
        }
        try
        {
            // Creates a service with a context factory for this one call; any failure, including
            // one from the sync notification, ends up in Info.
            var r = new ReturnService(() => new EczaDbContext()).CancelReturn(Sale.Id);
            MobileSyncService.Current?.NotifySaleCompleted();
            Info = "✓ İade iptal edildi (" + r.CancelInvoiceNumber + ") — " + r.Channel;
            RequestClose?.Invoke(true); // geçmiş listesini yenile
        }
        catch (Exception ex)
        {
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenProductCard()
    {
        CancelArmed = false;
        var pid = SelectedItem?.ProductId;
        // Stops when there is no selection or the item has no ProductId.
        if (pid is not { } id) { Info = "Bu satırın ürün kaydı bulunamadı (silinmiş veya serbest kalem)."; return; }
        ProductCardWindow.Open(id);
    }

    [RelayCommand]
    private void ShowMovements()
    {
        CancelArmed = false;
        var pid = SelectedItem?.ProductId;
        if (pid is not { } id) { Info = "Bu satırın ürün kaydı bulunamadı (silinmiş veya serbest kalem)."; return; }
        // SelectedItem cannot be null here, because a ProductId was read from it.
        ProductMovementsWindow.Open(id, SelectedItem!.Product, SelectedItem.Barcode);
    }

    [RelayCommand]
    private void CopyBarcode()
    {
        CancelArmed = false;
        if (SelectedItem == null) return;
        // Clipboard.SetText can throw, for example when another process holds the clipboard; the
        // error is shown rather than propagated.
        try { System.Windows.Clipboard.SetText(SelectedItem.Barcode); } catch (Exception ex) { Info = "Pano hatası: " + ex.Message; }
    }

    [RelayCommand]
    private void CopyName()
    {
        CancelArmed = false;
        if (SelectedItem == null) return;
        try { System.Windows.Clipboard.SetText(SelectedItem.Product); } catch (Exception ex) { Info = "Pano hatası: " + ex.Message; }
    }

    [RelayCommand]
    private void Print()
    {
        CancelArmed = false;
        ReceiptData data;
        string title;
        // Returns are rebuilt through ReturnService as a copy. Return cancellations reuse the sale
        // receipt under a different document title. Everything else prints as a copy of a normal
        // sale.
        if (Sale.InvoiceType == "return")
        {
            data = new ReturnService(() => new EczaDbContext()).BuildReturnReceipt(Sale.Id, _settings, isCopy: true);
            title = "İade Fişi " + Sale.SaleNo;
        }
        else if (Sale.InvoiceType == "return_cancel")
        {
            // The with expression copies the built receipt and replaces only DocTitle.
            data = SalesHistoryService.BuildReceipt(Sale, Items.ToList(), _settings, true) with
            {
                DocTitle = "İADE İPTAL BELGESİ",
            };
            title = "İade İptali " + Sale.SaleNo;
        }
        else
        {
            data = SalesHistoryService.BuildReceipt(Sale, Items.ToList(), _settings, isCopy: true);
            title = "Fiş " + Sale.SaleNo;
        }
        // Allows an interactive fallback when printing to the configured printer, then turns the
        // boolean result into a status message.
        Info = ReceiptRouter.Print(data, _settings.PrinterName, interactiveFallback: true, title) ? "✓ Fiş yazdırıldı" : "✗ Yazdırma başarısız";
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(false);
}
