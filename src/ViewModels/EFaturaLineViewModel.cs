using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.EFatura;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// One line of an incoming e-fatura. Built from an ImportPreviewLine and
/// then edited in place: the include toggle and the editable fields.
/// This VM owns only display state and parsing of the user's field edits.
/// </summary>
public partial class EFaturaLineViewModel : ObservableObject
{
    public EFaturaLineViewModel(ImportPreviewLine p)
    {
        Ubl = p.Ubl;
        Match = p.Match;
        ProductId = p.ProductId;
        ExistingName = p.ExistingName;
        CurrentPurchasePrice = p.CurrentPurchasePrice;
        SuggestedSalePrice = p.SuggestedSalePrice;
        VatRate = p.Ubl.VatRate;
        // A fractional quantity such as 2.5 is shown as typed, but ParsedQuantity rejects it until
        // it is a whole number.
        QuantityText = FormatNumber(p.Ubl.Quantity);
        // Only new products get a pre-filled sale price; existing lines start empty, so
        // ParsedSalePrice is null for them until the user types.
        if (Match == LineMatch.New)
            SalePriceText = FormatNumber(p.SuggestedSalePrice);
    }

    public UblLine Ubl { get; }

    public LineMatch Match { get; }

    public int? ProductId { get; }

    public string? ExistingName { get; }

    public decimal? CurrentPurchasePrice { get; }

    public decimal SuggestedSalePrice { get; }

    [ObservableProperty]
    private bool _included = true;

    [ObservableProperty]
    private decimal _vatRate;

    [ObservableProperty]
    private string _category = "";

    [ObservableProperty]
    private string _salePriceText = "";

    [ObservableProperty]
    private string _quantityText = "";

    public bool IsNew => Match == LineMatch.New;

    public bool IsExisting => Match == LineMatch.Existing;

    public string ProductName => Ubl.Name;

    public string BarcodeDisplay =>
        string.IsNullOrWhiteSpace(Ubl.Barcode) ? "—" : Ubl.Barcode!;

    public decimal UnitGross => Ubl.UnitGross;

    /// <summary>
    /// A null or zero previous price turns off both price comparisons.
    /// </summary>
    public bool HasPreviousPrice => CurrentPurchasePrice is > 0;

    public bool PriceIncreased => HasPreviousPrice && Ubl.UnitGross > CurrentPurchasePrice!.Value;

    public bool PriceDecreased => HasPreviousPrice && Ubl.UnitGross < CurrentPurchasePrice!.Value;

    /// <summary>Quantity as the user typed it; null = not a positive whole number.</summary>
    public int? ParsedQuantity =>
        int.TryParse((QuantityText ?? "").Trim(), NumberStyles.Integer,
            CultureInfo.CurrentCulture, out var q) && q > 0
            ? q
            : null;

    /// <summary>Sale price as the user typed it; null = empty/invalid.</summary>
    public decimal? ParsedSalePrice
    {
        get
        {
            var v = PriceInput.TryParse(SalePriceText);
            // Zero or negative counts as not entered.
            return v is > 0 ? v : null;
        }
    }

    /// <summary>
    /// ParsedSalePrice is computed, so the generated setter won't notify for it; without this,
    /// bindings to it stay stale after each edit.
    /// </summary>
    partial void OnSalePriceTextChanged(string value) => OnPropertyChanged(nameof(ParsedSalePrice));

    /// <summary>
    /// Same for ParsedQuantity, which is also computed from the text.
    /// </summary>
    partial void OnQuantityTextChanged(string value) => OnPropertyChanged(nameof(ParsedQuantity));

    /// <summary>1.0000 → "1"; keeps 5.50 as "5.5".</summary>
    private static string FormatNumber(decimal v) =>
        v == Math.Truncate(v) ? ((long)v).ToString(CultureInfo.CurrentCulture)
                               : v.ToString("0.##", CultureInfo.CurrentCulture);
}
