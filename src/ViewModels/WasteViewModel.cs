/*
 * Records waste for one product fixed at construction; the name and current stock are kept only
 * for display. Save parses the quantity, calls RegisterWaste and raises RequestClose with true on
 * success. An InvalidOperationException message goes to Info and the window stays open. Cancel
 * raises RequestClose with false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

public partial class WasteViewModel : ObservableObject
{
    private readonly ProductService _svc;
    private readonly int _productId;

    public WasteViewModel(ProductService svc, int productId, string productName, int currentStock)
    {
        _svc = svc;
        _productId = productId;
        ProductName = productName;
        CurrentStock = currentStock;
    }

    public string ProductName { get; }
    public int CurrentStock { get; }

    public event Action<bool>? RequestClose;

    [ObservableProperty] private string _quantityText = "";
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string? _info;

    [RelayCommand]
    private void Save()
    {
        // Only non-numeric text is rejected here; zero or negative values reach RegisterWaste
        // unchanged.
        if (!int.TryParse(QuantityText, out var qty)) { Info = "Adet sayı olmalı."; return; }
        try
        {
            _svc.RegisterWaste(_productId, qty, Note.Trim());
            RequestClose?.Invoke(true);
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
