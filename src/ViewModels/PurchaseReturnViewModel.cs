/*
 * Purchase-return screen. Save needs at least one line, builds a request from today's date, the
 * optional supplier, the lines and the trimmed reason, and passes it to RegisterReturn. On success
 * it clears the form and reports the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>Alış iade: tedarikçiye iade fişi kaydedilir, stok azalır;
/// tedarikçi seçimi zorunlu değil.</summary>
public partial class PurchaseReturnViewModel : PurchaseEntryViewModelBase
{
    protected override string TargetDocType => "return";

    [ObservableProperty] private string _reason = "";

    [RelayCommand]
    private void Save()
    {
        if (Lines.Count == 0)
        {
            Info = "Önce en az bir kalem ekleyin.";
            return;
        }

        var req = new PurchaseRequest(
            SelectedSupplier?.Id,
            null,
            DateTime.Today.ToString("yyyy-MM-dd"),
            Lines.Select(l => new PurchaseLine(l.ProductId, l.Quantity, l.UnitCost)).ToList(),
            string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim());

        try
        {
            PurchaseSvc.RegisterReturn(req);
            // Count and total are captured first because ClearLines empties Lines and zeroes
            // LinesTotal.
            var count = Lines.Count;
            var total = LinesTotal;
            Reason = "";
            ClearLines();
            Info = $"✓ Alış iade kaydedildi — {count} kalem, ₺{total:N2}; stok güncellendi";
            // Recent is reloaded so the new return shows up when today falls within the selected
            // period.
            RefreshRecent();
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
    }
}
