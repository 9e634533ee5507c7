using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.Models;

public partial class CartLineModel : ObservableObject
{
    private int _qty = 1;

    public required string Id { get; init; }
    public required string Name { get; init; }
    public int Stock { get; init; }
    public bool IsService { get; init; }
    public string? Barcode { get; init; }

    public bool IsMissing { get; init; }

    public int Qty
    {
        get => _qty;
        set
        {
            // Zero or negative quantities become 1. SetProperty returns false when the value is
            // unchanged, so no rescale runs then.
            int clamped = value < 1 ? 1 : value;
            if (SetProperty(ref _qty, clamped))
            {
                OnPropertyChanged(nameof(LineTotal));
                // Quantity changes keep the percent and rebuild the amount. At 12.50 × 3 = 37.50
                // and 10 %, the amount is 3.75; at 4 pieces it becomes 5.00.
                RescaleDiscountToPercent();
            }
        }
    }

    /// <summary>
    /// Satır brüt toplamı (birim fiyat × adet).
    /// </summary>
    public decimal LineTotal => Qty * UnitPrice;

    /// <summary>
    /// Midpoint values round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round2(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Satırın indirim tutarı: <see cref="DiscountAmount"/>, 0..brüt aralığına sıkıştırılır.
    /// </summary>
    public decimal LineDiscount => Math.Clamp(Round2(DiscountAmount), 0m, Round2(LineTotal));

    /// <summary>
    /// Satırın net tutarı (brüt − indirim).
    /// </summary>
    public decimal LineNet => Round2(LineTotal) - LineDiscount;

    // İndirim iki yönlüdür: tutar (DiscountAmount) ve yüzde (DiscountPercent)
    // birbirinden türetilir; _syncing karşılıklı güncellemede döngüyü önler.
    private bool _syncing;

    /// <summary>
    /// Birim fiyat değişince yüzde korunur, tutar yeniden hesaplanır.
    /// </summary>
    partial void OnUnitPriceChanged(decimal value)
    {
        OnPropertyChanged(nameof(LineTotal));
        RescaleDiscountToPercent();
    }

    /// <summary>
    /// Yüzde değişince 0..100 aralığına sıkıştırılır ve tutar yüzdeden türetilir.
    /// </summary>
    partial void OnDiscountPercentChanged(decimal value)
    {
        if (_syncing) return;
        _syncing = true;
        decimal clampedPct = Math.Clamp(value, 0m, 100m);
        // Writing the clamped value re-enters this handler, which returns at once because _syncing
        // is set.
        if (clampedPct != value)
            DiscountPercent = clampedPct;
        DiscountAmount = Math.Clamp(Round2(Round2(LineTotal) * clampedPct / 100m), 0m, Round2(LineTotal));
        _syncing = false;
        RaiseDiscountDerived();
    }

    /// <summary>
    /// Tutar: dar aralığı (0..brüt) zorunlu kılar → negatif/abartılı tutar oluşmaz; yüzde tutardan aynalanır.
    /// </summary>
    partial void OnDiscountAmountChanged(decimal value)
    {
        if (_syncing) return;
        _syncing = true;
        decimal gross = Round2(LineTotal);
        decimal amt = Math.Clamp(Round2(value), 0m, gross);
        if (amt != value)
            DiscountAmount = amt;
        // A zero gross gives 0 % instead of dividing by zero. For example, 5.00 of 37.50 is 13.33
        // %, which maps back to 5.00.
        DiscountPercent = gross > 0 ? Round2(amt / gross * 100m) : 0m;
        _syncing = false;
        RaiseDiscountDerived();
    }

    /// <summary>Mevcut yüzdeye göre indirim tutarını yeniden kurar.</summary>
    private void RescaleDiscountToPercent()
    {
        // Setting _syncing stops OnDiscountAmountChanged from recomputing the percent, so rounding
        // cannot drift it.
        _syncing = true;
        DiscountAmount = Math.Clamp(Round2(Round2(LineTotal) * DiscountPercent / 100m), 0m, Round2(LineTotal));
        _syncing = false;
        RaiseDiscountDerived();
    }

    private void RaiseDiscountDerived()
    {
        OnPropertyChanged(nameof(LineDiscount));
        OnPropertyChanged(nameof(LineNet));
    }

    [ObservableProperty]
    private decimal _unitPrice;

    [ObservableProperty]
    private decimal _discountPercent;

    [ObservableProperty]
    private decimal _discountAmount;

    /// <summary>
    /// Satırın KDV oranı (%).
    /// </summary>
    public decimal VatRate { get; init; } = 20;
}
