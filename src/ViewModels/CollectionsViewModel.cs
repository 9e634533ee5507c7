/*
 * View model for the collections screen: a left list of customers whose balance is not zero,
 * filtered by the search text, and a right list of the selected customer's ledger rows within a
 * date range. Editing the search text rebuilds the customer list, while changing the selection or
 * either date reloads the ledger. Row actions are passed to CollectionRowActions, and after a
 * successful change the view reloads while keeping the current customer. A payment is saved
 * through the ledger service first, and a voucher may then be printed, depending on the settings
 * read at that moment.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Cari tahsilat & durum: sol liste (bakiyesi sıfır olmayan cariler) + sağ hareket listesi.
/// Satırdan tahsilat: Alacak defterine yazar → bakiye otomatik düşer.
/// </summary>
public partial class CollectionsViewModel : BaseViewModel
{
    /// <summary>
    /// Settings are read again on each payment, so a changed print option takes effect without
    /// recreating the view model.
    /// </summary>
    internal Func<CybeZa.WPF.Services.AppSettings> LoadSettings { get; init; } =
        SettingsService.Load;
    /// <summary>
    /// When set, this replaces ReceiptRouter.Print; it receives the voucher text and a title, and
    /// returns false if printing failed.
    /// </summary>
    internal Func<string, string, bool>? PrintOverride { get; init; }

    private readonly CustomerService _customers = new(() => new EczaDbContext());
    private readonly CustomerLedgerService _ledger = new(() => new EczaDbContext());

    public ObservableCollection<CustomerRow> Customers { get; } = new();
    public ObservableCollection<LedgerRow> Ledger { get; } = new();
    /// <summary>
    /// The default payment method "Nakit" is the first entry here.
    /// </summary>
    public string[] PaymentMethods { get; } = { "Nakit", "Kredi Karti", "Havale/EFT" };

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private CustomerRow? _selected;
    [ObservableProperty] private decimal _paymentAmount;
    [ObservableProperty] private string _paymentMethod = "Nakit";
    [ObservableProperty] private string _info = "";
    // Seçili satır (per-satır aksiyon → o satırın id'si).
    [ObservableProperty] private LedgerRow? _selectedLedgerRow;
    [ObservableProperty] private int _customerCount;
    [ObservableProperty] private decimal _receivableSum;
    [ObservableProperty] private int _ledgerCount;
    [ObservableProperty] private decimal _collectedSum; // seçili cari · tahsilat toplamı
    /// <summary>
    /// Holds the row id armed by a first cancel click; TryCancel receives it and returns the new
    /// armed id, so a second click on the same row confirms.
    /// </summary>
    [ObservableProperty] private int? _deleteArmedId;
    [ObservableProperty] private int? _openingArmedId;
    /// <summary>
    /// Hareket listesi aralığı (varsayılan Tümü).
    /// </summary>
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;

    public CollectionsViewModel()
    {
        var now = DateTime.Today;
        (_fromDate, _toDate) = DateRangePresets.Hesapla(DateRangePreset.Tumu, now);
        Refresh();
    }

    partial void OnSearchTextChanged(string value) => Refresh();

    partial void OnSelectedChanged(CustomerRow? value) => LoadLedger();

    partial void OnFromDateChanged(DateTime value) => LoadLedger();

    partial void OnToDateChanged(DateTime value) => LoadLedger();

    [RelayCommand]
    public void Refresh()
    {
        Customers.Clear();
        // Both positive and negative balances are kept; for balances 150, 0 and -20, two rows
        // remain and ReceivableSum becomes 130.
        foreach (var r in _customers.Search(SearchText).Where(c => c.Balance != 0m))
            Customers.Add(r);
        CustomerCount = Customers.Count;
        ReceivableSum = Customers.Sum(c => c.Balance);
    }

    private void LoadLedger()
    {
        // Any pending two-step confirmation is dropped whenever the ledger is rebuilt, so an armed
        // id cannot carry over to a different list.
        DeleteArmedId = null;
        OpeningArmedId = null;
        Ledger.Clear();
        if (Selected != null)
            foreach (var r in _ledger.GetLedger(Selected.Id,
                FromDate.ToString("yyyy-MM-dd"), ToDate.ToString("yyyy-MM-dd")))
                Ledger.Add(r);
        LedgerCount = Ledger.Count;
        // Only rows whose Type is "Tahsilat" count toward the collected total.
        CollectedSum = Ledger.Where(r => r.Type == "Tahsilat").Sum(r => r.Amount);
    }

    /// <summary>
    /// Satır düzelt/iptal sonrası: aynı cariyi & tarih aralığını koru; etkilenen
    /// cari artık listede yoksa seçimi düşür, bakiyeleri canlı tazele.
    /// </summary>
    private void ReloadKeepingSelection()
    {
        // The id is captured first because Refresh clears and refills Customers with new row
        // objects.
        var keepId = Selected?.Id;
        Refresh();
        // If the customer no longer has a non-zero balance, Selected becomes null.
        Selected = Customers.FirstOrDefault(c => c.Id == keepId);
        // This explicit reload covers the case where the generated setter sees no change and skips
        // OnSelectedChanged.
        LoadLedger();
    }

    [RelayCommand]
    private void EditCollection(LedgerRow? row)
    {
        // If no row is passed in, the selected ledger row is used instead.
        if (row == null) row = SelectedLedgerRow;
        if (row == null || Selected == null) return;
        // When TryEdit returns false with a null message, Info is left unchanged.
        if (CollectionRowActions.TryEdit(row.Id, row.Type, row.Amount,
            Selected.Name, out var msg))
        {
            Info = "✓ Tahsilat düzeltildi.";
            ReloadKeepingSelection();   // bakiyeler canlı
        }
        else if (msg != null)
            Info = msg;
    }

    [RelayCommand]
    private void CancelCollection(LedgerRow? row)
    {
        if (row == null) row = SelectedLedgerRow;
        if (row == null) return;
        var (ok, armed, msg) = CollectionRowActions.TryCancel(
            _ledger, row.Id, row.Type, row.Amount, DeleteArmedId);
        DeleteArmedId = armed;
        if (!string.IsNullOrEmpty(msg)) Info = msg;
        if (ok) ReloadKeepingSelection();
    }

    /// <summary>
    /// Devir/Açılış çift-onay iptali.
    /// </summary>
    [RelayCommand]
    private void CancelOpening(LedgerRow? row)
    {
        if (row == null) row = SelectedLedgerRow;
        if (row == null) return;
        var (ok, armed, msg) = CollectionRowActions.TryCancelOpening(
            _ledger, row.Id, row.Type, row.Amount, OpeningArmedId);
        OpeningArmedId = armed;
        if (!string.IsNullOrEmpty(msg)) Info = msg;
        if (ok) ReloadKeepingSelection();
    }

    [RelayCommand]
    private void PrintVoucher(LedgerRow? row)
    {
        if (row == null) row = SelectedLedgerRow;
        if (row == null) return;
        // Info is always overwritten with the print result, even when that result is empty.
        Info = CollectionRowActions.TryPrintVoucher(_ledger, row.Id, row.Type, row.ReceiptNo);
    }

    [RelayCommand]
    private void TakePayment()
    {
        if (Selected == null) { Info = "Önce müşteri seçin."; return; }
        // Zero and negative amounts are rejected before the ledger is touched.
        if (PaymentAmount <= 0) { Info = "Tutar sıfırdan büyük olmalı."; return; }
        CollectionResult res;
        try
        {
            // Bakiye düşümü tek kaynaktan: Alacak-tipi defter kaydı.
            res = _ledger.AddPayment(Selected.Id, PaymentAmount, PaymentMethod, "Tahsilat");
        }
        catch (Exception ex)
        {
            Info = "✗ Tahsilat kaydedilemedi: " + ex.Message + " — listeyi kontrol edip yeniden deneyin.";
            // The lists are reloaded after a failure so they show whatever the database actually
            // holds.
            ReloadKeepingSelection();
            return;
        }

        var settings = LoadSettings();
        bool receiptFailed = false;
        // Printing runs only after the payment is stored, so a print failure never undoes the
        // payment; it only changes the message.
        if (settings.PrintCollectionVoucher)
        {
            try
            {
                var voucher = _ledger.BuildCollectionVoucher(res.LedgerId, settings, false);
                var text = ReceiptFormatter.FormatVoucher(voucher, 32);
                // The voucher is formatted 32 characters wide. A false return or any exception
                // marks the receipt as failed.
                receiptFailed = !(PrintOverride ?? ((t, title) =>
                    ReceiptRouter.Print(t, settings.PrinterName, interactiveFallback: true, title: title)))(
                    text, "Makbuz " + res.ReceiptNo);
            }
            catch { receiptFailed = true; }
        }

        Info = $"✓ {Selected.Name} · ₺{PaymentAmount:N2} tahsil edildi (Makbuz {res.ReceiptNo})"
            + (receiptFailed ? " — makbuz yazdırılamadı (geçmişten basılabilir)" : "");
        // The amount is reset only after the message above has used it.
        PaymentAmount = 0;
        ReloadKeepingSelection();
    }
}
