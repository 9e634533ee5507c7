/*
 * Drives the return dialog for one invoice. The constructor loads the returnable items, wraps each
 * in a row and recalculates whenever a row's refund changes. The recalculation produces the total
 * refund and a text describing how the refund splits between the customer's ledger debt and cash.
 * Complete sends only the rows with a positive quantity, plus an optional trimmed note, to
 * RegisterReturn. It then notifies mobile sync, optionally prints a return receipt and raises
 * RequestClose(true). Any exception keeps the dialog open and shows its message in Info.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Models;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Mobile;
using CybeZa.WPF.Services.Printing;

namespace CybeZa.WPF.ViewModels;

public partial class ReturnViewModel : ObservableObject
{
    private readonly int _invoiceId;
    private readonly ReturnService _svc = new(() => new Data.EczaDbContext());
    /// <summary>
    /// Read once in the constructor and never refreshed, so every recalculation uses this starting
    /// capacity.
    /// </summary>
    private readonly decimal _remainingLedger;

    /// <summary>Test ancak (prod = SettingsService.Load).</summary>
    internal Func<AppSettings> LoadSettings { get; init; } = SettingsService.Load;
    /// <summary>
    /// When set, Complete calls this with the receipt data and title instead of
    /// ReceiptRouter.Print.
    /// </summary>
    internal Func<ReceiptData, string, bool>? PrintOverride { get; init; }

    public string InvoiceNumber { get; }
    public ObservableCollection<ReturnLineRow> Lines { get; } = [];
    public bool HasLines => Lines.Count > 0;

    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string _info;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CompleteCommand))]
    private decimal _totalRefund;
    [ObservableProperty] private string _channelText = "";

    public event Action<bool>? RequestClose;

    public ReturnViewModel(int invoiceId, string invoiceNumber)
    {
        _invoiceId = invoiceId;
        InvoiceNumber = invoiceNumber;
        _remainingLedger = _svc.RemainingLedgerCapacity(invoiceId);
        foreach (var it in _svc.GetReturnableItems(invoiceId))
        {
            var row = new ReturnLineRow(it);
            // Keeps TotalRefund in step with each row's edits, which in turn re-evaluates
            // CompleteCommand's CanExecute.
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ReturnLineRow.LineRefund)) Recalc(); };
            Lines.Add(row);
        }
        // Runs once even with no rows, giving a total of 0 and a channel text from the start.
        Recalc();
    }

    private void Recalc()
    {
        TotalRefund = Lines.Sum(l => l.LineRefund);
        // Zero or negative capacity means a full cash refund. For example, capacity 100 and total
        // 150 takes the last branch: 100 is taken off the debt and 50 is paid in cash.
        ChannelText = _remainingLedger <= 0
            ? "Nakit iade edilecek"
            : TotalRefund <= _remainingLedger
                ? "Müşterinin veresiye borcundan düşülecek"
                : $"₺{_remainingLedger:N2} borçtan düşülecek, ₺{TotalRefund - _remainingLedger:N2} nakit iade edilecek";
    }

    [RelayCommand]
    private void Increment(ReturnLineRow row) => row.Qty++;

    [RelayCommand]
    private void Decrement(ReturnLineRow row)
    {
        // Keeps quantities from going below zero; Increment has no bound in this class.
        if (row.Qty > 0) row.Qty--;
    }

    private bool CanComplete() => TotalRefund > 0;

    [RelayCommand(CanExecute = nameof(CanComplete))]
    private void Complete()
    {
        var lines = Lines.Where(l => l.Qty > 0).Select(l => new ReturnLine(l.InvoiceItemId, l.Qty)).ToList();
        try
        {
            var res = _svc.RegisterReturn(new ReturnRequest(
                _invoiceId,
                lines,
                string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()));
            MobileSyncService.Current?.NotifySaleCompleted();
            var s = LoadSettings();
            if (s.PrintReturnReceipt)
            {
                // Built from the new return invoice id as an original, not a copy.
                var data = _svc.BuildReturnReceipt(res.ReturnInvoiceId, s, isCopy: false);
                var title = "İade Fişi " + res.ReturnInvoiceNumber;
                (PrintOverride ?? ((d, t) => ReceiptRouter.Print(d, s.PrinterName, true, t)))(data, title);
            }
            // Reached only after registration and any printing finish without throwing.
            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
