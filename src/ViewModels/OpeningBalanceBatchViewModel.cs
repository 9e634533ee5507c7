using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// NewBalance is the balance the ledger returned after this entry was added.
/// </summary>
public record BatchEntryRow(string CustomerName, bool IsDebit, decimal Amount, decimal NewBalance)
{
    public string YonText => IsDebit ? "Borç" : "Alacak";
}

public partial class OpeningBalanceBatchViewModel : ObservableObject
{
    private readonly CustomerService _customers = new(() => new EczaDbContext());
    private readonly CustomerLedgerService _ledger = new(() => new EczaDbContext());

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private bool _isDebit = true;
    [ObservableProperty] private string? _note = "";
    [ObservableProperty] private string? _matchInfo = "";
    [ObservableProperty] private string? _info;
    [ObservableProperty] private decimal _toplamBorcDevri;
    [ObservableProperty] private decimal _toplamAlacakDevri;

    public ObservableCollection<BatchEntryRow> Entries { get; } = new();

    partial void OnNameChanged(string value)
        => MatchInfo = ResolveMatchInfo(value);

    /// <summary>
    /// IsAlacak has no backing field, so its change must be raised by hand whenever IsDebit
    /// changes.
    /// </summary>
    partial void OnIsDebitChanged(bool value) => OnPropertyChanged(nameof(IsAlacak));

    // Derived from IsDebit (not a stored property) so it can never go stale.
    public bool IsAlacak
    {
        get => !IsDebit;
        // Setting false does nothing; only IsDebit's own binding switches the direction back to
        // Borç.
        set { if (value) IsDebit = false; }
    }

    /// <summary>Raised after a successful save so the view can move focus
    /// back into the name box.</summary>
    public event Action? FocusRequested;

    private string ResolveMatchInfo(string name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) return "";
        var matches = ExactMatches(trimmed);
        // With two or more matches, no card is named, and SaveEntry refuses to save.
        return matches.Count switch
        {
            0 => "Yeni müşteri kartı oluşturulacak",
            1 => $"Eşleşen: {matches[0].Name} (bakiye ₺{matches[0].Balance:N2})",
            _ => "Birden çok eşleşme!",
        };
    }

    /// <summary>Exact (case-insensitive) name matches. CustomerService.Search
    /// is contains-style, so this post-filters to equality only -- never
    /// guesses when several rows share the same name.</summary>
    private List<CustomerRow> ExactMatches(string trimmedName)
        => _customers.Search(trimmedName)
            .Where(r => string.Equals(r.Name, trimmedName, StringComparison.OrdinalIgnoreCase))
            .ToList();

    [RelayCommand]
    private void SaveEntry()
    {
        // Validate BEFORE resolving/creating any customer card, so a rejected
        // entry never leaves a stray half-created customer record behind.
        var trimmed = Name.Trim();
        if (trimmed.Length == 0) { Info = "Müşteri adı boş olamaz."; return; }
        // Zero and negative amounts are rejected because the direction comes only from IsDebit,
        // never from the sign.
        if (Amount <= 0m) { Info = "Tutar sıfırdan büyük olmalı (yön için Borç/Alacak seçin)."; return; }

        int customerId;
        var exact = ExactMatches(trimmed);
        // The new card's id comes from SaveDetail's return value.
        if (exact.Count == 0)
        {
            // Bare customer card: contact and address fields are left null --
            // the form never asks for them.
            customerId = _customers.SaveDetail(new CustomerDetail(
                0,
                trimmed,
                "Bireysel",
                null, null, null,
                null, null,
                0m, null,
                null));
        }
        else if (exact.Count == 1)
        {
            customerId = exact[0].Id;

            // Block on an existing Devir already on this customer -- two
            // parallel devirs would silently corrupt that balance; the user
            // must cancel the existing one first. A non-Devir ledger entry
            // never blocks a new devir.
            var existingDevir = _ledger.GetLedger(customerId)
                .FirstOrDefault(r => r.Type == "Devir");
            if (existingDevir is not null)
            {
                Info = $"Bu müşterinin zaten aktif bir devir kaydı var (₺{existingDevir.Amount:N2}) — "
                     + "yanlışsa önce onu Hesap Hareketleri'nden iptal edin";
                return;
            }
        }
        else
        {
            Info = $"Birden çok '{trimmed}' var — bu müşteriyi Müşteriler ekranından açıp Devir Gir kullanın";
            return;
        }

        OpeningBalanceResult result;
        // On failure, Entries, the totals and the form fields stay as they were, so the user can
        // retry.
        try
        {
            result = _ledger.AddOpeningBalance(customerId, Amount, IsDebit,
                string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());
        }
        catch (Exception ex) { Info = ex.Message; return; }

        // Newest entry first.
        Entries.Insert(0, new BatchEntryRow(trimmed, IsDebit, Amount, result.NewBalance));
        // Totals cover only entries saved in this window. For example, Borç 100 and then Borç 50
        // gives ToplamBorcDevri 150.
        if (IsDebit) ToplamBorcDevri += Amount; else ToplamAlacakDevri += Amount;

        // IsDebit is not reset, so the next entry keeps the same direction.
        Name = ""; Amount = 0m; Note = ""; Info = null;
        FocusRequested?.Invoke();
    }
}
