/*
 * Holds one product's fixed data plus an editable new price and its error text, and raises change
 * notifications for the display and validity properties computed from them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.ViewModels;

public partial class BulkPriceRow : ObservableObject
{
    public int     ProductId { get; init; }
    public string  Name      { get; init; } = "";
    public string? Barcode   { get; init; }
    public string? Category  { get; init; }
    public decimal OldPrice  { get; init; }

    [ObservableProperty] private decimal? _newPrice;
    [ObservableProperty] private string   _newPriceText = "";
    [ObservableProperty] private string?  _errorText;

    public bool HasError => ErrorText is not null;

    /// <summary>
    /// An error takes priority over the price; for example, NewPrice 12.5 with no error shows
    /// ₺12.50, using the current culture's separators.
    /// </summary>
    public string DisplayText => ErrorText ?? (NewPrice is { } p ? $"₺{p:N2}" : "");

    /// <summary>
    /// A missing, zero or negative price, or any error text, makes the row invalid.
    /// </summary>
    public bool IsValid => NewPrice is { } p && p > 0 && ErrorText is null;

    partial void OnNewPriceChanged(decimal? value)
    {
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(IsValid));
    }

    partial void OnErrorTextChanged(string? value)
    {
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(IsValid));
    }
}
