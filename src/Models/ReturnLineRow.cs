using CommunityToolkit.Mvvm.ComponentModel;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Models;

/// <summary>
/// İade ekranının satırı — kaynak <see cref="ReturnableItem"/>'in değerlerini
/// salt okunur verir; yalnızca <see cref="Qty"/> değiştiğinde
/// <see cref="LineRefund"/> yeniden hesaplanır.
/// </summary>
public class ReturnLineRow : ObservableObject
{
    private readonly ReturnableItem _item;
    private int _qty;

    public int InvoiceItemId => _item.InvoiceItemId;
    public string ProductName => _item.ProductName;
    public int SoldQty => _item.SoldQty;
    public int AlreadyReturnedQty => _item.AlreadyReturnedQty;
    public int ReturnableQty => _item.ReturnableQty;
    public decimal EffectiveUnitPrice => _item.EffectiveUnitPrice;

    /// <summary>Zaten tam iade edilmiş satır.</summary>
    public bool IsDisabled => ReturnableQty <= 0;

    /// <summary>0..<see cref="ReturnableQty"/> aralığına sıkıştırılır.</summary>
    public int Qty
    {
        get => _qty;
        set
        {
            // Clamping comes before storing, so 7 with 5 returnable stores 5 and a negative stores
            // 0.
            int clamped = Math.Clamp(value, 0, ReturnableQty);
            // LineRefund is computed, so it is re-announced only when the stored quantity really
            // changes, e.g. line total 100.00, sold 3, Qty 1 gives 33.33.
            if (SetProperty(ref _qty, clamped))
                OnPropertyChanged(nameof(LineRefund));
        }
    }

    /// <summary>Bu satırın iade tutarı — orantılı: EffectiveLineTotal × Qty / SoldQty (2 dp).</summary>
    public decimal LineRefund
        => SoldQty > 0
            ? decimal.Round(_item.EffectiveLineTotal * Qty / SoldQty, 2, MidpointRounding.AwayFromZero)
            : 0m;

    /// <summary>
    /// Keeps the item by reference; Qty is the only local state and starts at 0.
    /// </summary>
    public ReturnLineRow(ReturnableItem item) => _item = item;
}
