/*
 * Records a goods receipt. The lines and supplier come from the base class and are combined with
 * the invoice fields into a PurchaseRequest. PurchaseSvc.RegisterPurchase receives the request.
 * When it succeeds, the form is cleared and RefreshRecent runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Mal Kabul. Kalemler <see cref="PurchaseEntryViewModelBase"/>'dan gelir.
/// Kaydetme: <c>PurchaseSvc.RegisterPurchase</c> — stok ve alış fiyatları güncellenir.
/// DocType purchase.
/// </summary>
public partial class GoodsReceiptViewModel : PurchaseEntryViewModelBase
{
    protected override string TargetDocType => "purchase";

    [ObservableProperty] private string _invoiceNo = "";
    [ObservableProperty] private DateTime _invoiceDate = DateTime.Today;

    [RelayCommand]
    private void Save()
    {
        // A receipt with no lines is rejected before any request is built.
        if (Lines.Count == 0) { Info = "Önce en az bir kalem ekleyin."; return; }

        // With no supplier selected, the Id is null. A blank invoice number becomes null, and the
        // date is sent as yyyy-MM-dd.
        var request = new PurchaseRequest(
            SelectedSupplier?.Id,
            string.IsNullOrWhiteSpace(InvoiceNo) ? null : InvoiceNo.Trim(),
            InvoiceDate.ToString("yyyy-MM-dd"),
            Lines.Select(l => new PurchaseLine(l.ProductId, l.Quantity, l.UnitCost)).ToList(),
            null);
        try
        {
            PurchaseSvc.RegisterPurchase(request);
            // The count and total are read before ClearLines, so the message reports what was
            // saved.
            var lineCount = Lines.Count;
            var total = LinesTotal;
            InvoiceNo = "";
            InvoiceDate = DateTime.Today;
            ClearLines();
            Info = $"✓ Mal kabul kaydedildi — {lineCount} kalem, ₺{total:N2}; stok ve alış fiyatları güncellendi";
            RefreshRecent();
        }
        catch (InvalidOperationException ex)
        {
            // On a service error the invoice fields and lines are kept, so the user can correct
            // them and save again.
            Info = ex.Message;
        }
    }
}
