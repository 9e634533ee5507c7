/*
 * Backs a dialog that changes the amount of one ledger collection entry. It prefills the old
 * amount, parses the typed value with PriceInput and sends it to UpdateCollection. RequestClose is
 * raised with true after a successful save and with false on Cancel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

public partial class CollectionEditViewModel : ObservableObject
{
    private readonly CustomerLedgerService _svc;
    private readonly int _entryId;

    public string CustomerName { get; }
    public decimal OldAmount { get; }
    public string OldAmountText => $"₺{OldAmount:N2}";

    [ObservableProperty] private string _newAmountText;
    [ObservableProperty] private string? _info;

    public event Action<bool>? RequestClose;

    public CollectionEditViewModel(CustomerLedgerService svc, int entryId, string customerName, decimal oldAmount)
    {
        _svc = svc;
        _entryId = entryId;
        CustomerName = customerName;
        OldAmount = oldAmount;
        // The prefill drops trailing zeros and adds no grouping. For example, 1250.50 shows as
        // 1250.5 with the culture's decimal separator.
        _newAmountText = oldAmount.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
    }

    [RelayCommand]
    private void Save()
    {
        var parsed = PriceInput.TryParse(NewAmountText);
        // Unparseable input keeps the dialog open with a message.
        if (parsed is not decimal newAmount) { Info = "Geçerli bir tutar girin."; return; }
        // Only InvalidOperationException is shown in Info, and the dialog stays open. Other
        // exceptions propagate.
        try
        {
            _svc.UpdateCollection(_entryId, newAmount);
            RequestClose?.Invoke(true);
        }
        catch (InvalidOperationException ex) { Info = ex.Message; }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
