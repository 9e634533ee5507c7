/*
 * Holds one product row in a label-printing selection, with an observable quantity that starts at
 * 1 and is never left below 1.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.ViewModels;

/// <summary>Etiket yazdırma seçiminde bir ürün satırı; adet en az 1 tutulur.</summary>
public partial class LabelSelectionRow : ObservableObject
{
    public int ProductId { get; init; }

    public string? Barcode { get; init; }

    public decimal Price { get; init; }

    public string Name { get; init; } = "";

    [ObservableProperty]
    private int _quantity = 1;

    partial void OnQuantityChanged(int value)
    {
        // Assigning Quantity here re-enters this hook once with 1, which passes the check and ends
        // it.
        if (value < 1)
            Quantity = 1;
    }
}
