/*
 * Three dialog view models each gather input, check it, call a ledger or user service, and report
 * the outcome through RequestClose: true after success and false on cancel. Each one keeps an Info
 * message for the view. Info is set when a check fails or from an exception's message, and the
 * dialog then stays open. The window subscribes to RequestClose; with no subscriber, the
 * invocation is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// Açılış bakiyesi diyaloğu (devir): tutar + yön (borçlu/alacaklı) + not.
/// İşlem sonrası <see cref="RequestClose"/> ile pencere tarafından kapatılır.
public partial class OpeningBalanceViewModel : ObservableObject
{
    private readonly CustomerLedgerService _svc;
    private readonly int _customerId;

    public string CustomerName { get; }

    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private bool _isDebit = true;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string _info;

    /// <summary>
    /// Mirrors IsDebit inverted. Setting it to false does nothing, so two radio buttons can each
    /// bind one option and only the checked one writes.
    /// </summary>
    public bool IsAlacak
    {
        get => !IsDebit;
        set { if (value) IsDebit = false; }
    }

    /// <summary>
    /// Keeps the inverse binding current: every IsDebit change also raises a change notification
    /// for IsAlacak.
    /// </summary>
    partial void OnIsDebitChanged(bool value) => OnPropertyChanged(nameof(IsAlacak));

    public event Action<bool> RequestClose;

    public OpeningBalanceViewModel(CustomerLedgerService svc, int customerId, string customerName)
    {
        _svc = svc; _customerId = customerId; CustomerName = customerName;
    }

    [RelayCommand]
    private void Save()
    {
        // Bir müşterinin tek aktif devir kaydı olur — yeni bir çağrı mevcut devrin
        // üstüne sessizce yığılmak yerine reddedilir.
        var existing = _svc.GetLedger(_customerId).FirstOrDefault(r => r.Type == "Devir");
        if (existing != null)
        {
            Info = $"Bu müşterinin zaten aktif bir devir kaydı var (₺{existing.Amount:N2}) — yanlışsa önce onu iptal edin";
            return;
        }
        try
        {
            // A blank or whitespace-only note is stored as null; any other note is trimmed. The
            // window closes only if AddOpeningBalance returns without throwing.
            _svc.AddOpeningBalance(_customerId, Amount, IsDebit, string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());
            RequestClose?.Invoke(true);
        }
        catch (Exception ex) { Info = ex.Message; }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

/// Yetkili (Patron) şifresi onay diyaloğu — hassas işlemlerden önce
/// kimliği doğrular; şifre verilen aktif Patron hesaplarından herhangi birinde eşleşmeli.
public partial class PatronPinViewModel : ObservableObject
{
    private readonly UserService _svc;
    private readonly List<UserRow> _patrons;

    /// Diyalog başlığı bağlamında gösterilecek işlem adı (ör. "Gider sil").
    public string ActionName { get; }

    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _info;

    public event Action<bool> RequestClose;

    public PatronPinViewModel(UserService svc, string actionName, List<UserRow> patrons)
    {
        _svc = svc;
        ActionName = actionName;
        _patrons = patrons;
        // With an empty list, approval can never succeed, so the message is shown at once; Confirm
        // repeats it on each attempt.
        if (_patrons.Count == 0)
            Info = "Aktif Patron bulunamadı — onay verilemez.";
    }

    [RelayCommand] private void NumpadKey(string key)
    {
        switch (key)
        {
            // "Sil" drops the last character and "Temizle" clears the entry. Any other key text is
            // appended, so "12" followed by "3" gives "123".
            case "Sil": if (Password.Length > 0) Password = Password[..^1]; break;
            case "Temizle": Password = ""; break;
            default: Password += key; break;
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        if (_patrons.Count == 0)
        {
            Info = "Aktif Patron bulunamadı — onay verilemez.";
            return;
        }
        // Any() stops at the first account whose VerifyPin accepts the password. A failed attempt
        // clears the entry so the next try starts empty.
        if (_patrons.Any(p => _svc.VerifyPin(p.Id, Password)))
        {
            RequestClose?.Invoke(true);
            return;
        }
        Info = "Şifre hatalı";
        Password = "";
    }

    [RelayCommand] private void Cancel() => RequestClose?.Invoke(false);
}

/// Yeni şifre belirleme diyaloğu.
public partial class PinChangeViewModel : ObservableObject
{
    private readonly UserService _svc;
    private readonly int _userId;

    public string UserName { get; }

    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private string _info;

    public event Action<bool> RequestClose;

    public PinChangeViewModel(UserService svc, int userId, string userName)
    {
        _svc = svc; _userId = userId; UserName = userName;
    }

    [RelayCommand]
    private void Save()
    {
        // A mismatch is rejected before the service is called. Only an InvalidOperationException
        // from ChangePin is shown in Info; other exceptions propagate out of the command.
        if (NewPassword != ConfirmPassword) { Info = "Şifreler uyuşmuyor"; return; }
        try { _svc.ChangePin(_userId, NewPassword); RequestClose?.Invoke(true); }
        catch (InvalidOperationException ex) { Info = ex.Message; }
    }

    [RelayCommand] private void Cancel() => RequestClose?.Invoke(false);
}
