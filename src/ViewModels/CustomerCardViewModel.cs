using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using System;
using System.Linq;
using CybeZa.WPF.Views.Customers;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Müşteri Kartı — yeni ve mevcut müşteri için tek pencere:
///   • CustomerType Bireysel/Kurumsal seçilebilir
///   • Mevcut kurumsal müşteride şirkette çalışan listesi gösterilir
///   • Şirkette çalışan tıklandığında kendi Müşteri Kartı açılır
/// </summary>
public partial class CustomerCardViewModel : ObservableObject
{
    private readonly CustomerService _svc;
    public int Id { get; private set; }
    /// <summary>
    /// Id 0 means a card for a customer not yet saved.
    /// </summary>
    public bool IsExisting => Id != 0;
    public ObservableCollection<CustomerRow> Companies { get; } = new();

    /// <summary>Devir bakiyesi yalnız yeni müşteride girilir; Kaydet sonrası işlenir.</summary>
    public bool ShowOpeningBalance => !IsExisting;

    /// <summary>Test kancası: verilmezse varsayılan devir bakiyesi servisi kullanılır.</summary>
    internal Func<int, decimal, bool, string?, OpeningBalanceResult>? AddOpeningBalanceOverride { get; init; }

    private static OpeningBalanceResult DefaultAddOpeningBalance(
        int customerId, decimal amount, bool isDebit, string? note)
    {
        // A fresh service with its own context is built for each call.
        var ledger = new CustomerLedgerService(() => new Data.EczaDbContext());
        return ledger.AddOpeningBalance(customerId, amount, isDebit, note);
    }

    /// <summary>
    /// Setters act only on true, so the radio being unchecked is ignored and the checked one sets
    /// the value.
    /// </summary>
    public bool OpeningIsAlacak { get => !OpeningIsDebit; set { if (value) OpeningIsDebit = false; } }
    public bool IsBireysel { get => CustomerType == "Bireysel"; set { if (value) CustomerType = "Bireysel"; } }
    public bool IsKurumsal { get => CustomerType == "Kurumsal"; set { if (value) CustomerType = "Kurumsal"; } }

    // Şirkette çalışan picker sadece Bireysel'da.
    public bool ShowCompanyPicker => IsBireysel;

    // Çalışan listesi yalnız mevcut kurumsal müşteride gösterilir.
    public bool ShowContacts => IsKurumsal && IsExisting;

    [ObservableProperty] private string _customerType = "Bireysel";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _taxId = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private decimal _creditLimit;
    [ObservableProperty] private decimal _openingBalance;
    [ObservableProperty] private bool _openingIsDebit = true;
    [ObservableProperty] private string _contactTitle = "";
    [ObservableProperty] private CustomerRow? _selectedCompany;
    public ObservableCollection<CustomerRow> Contacts { get; } = new();
    [ObservableProperty] private string? _info;

    /// <summary>Başarı mesajı — kısmi uyarı Info'da kalır.</summary>
    [ObservableProperty] private string? _statusInfo;
    [RelayCommand] private void ClearCompany() => SelectedCompany = null;

    partial void OnCustomerTypeChanged(string value)
    {
        // These computed properties depend on CustomerType and must be re-raised by hand.
        OnPropertyChanged(nameof(IsBireysel));
        OnPropertyChanged(nameof(IsKurumsal));
        OnPropertyChanged(nameof(ShowCompanyPicker));
        OnPropertyChanged(nameof(ShowContacts));
    }

    partial void OnOpeningIsDebitChanged(bool value) => OnPropertyChanged(nameof(OpeningIsAlacak));

    // Kurumsal kartta çalışanın kendi kartını aç
    [RelayCommand]
    private void OpenContact(CustomerRow row)
    {
        if (row is null) return;
        CustomerCardWindow.Open(row.Id);
    }

    public CustomerCardViewModel(
        CustomerService svc,
        int? customerId)
    {
        _svc = svc;
        int? parentId = null;
        // A null or 0 id, or a GetDetail result of null, leaves a blank new card with Id 0.
        if (customerId is { } id && id != 0)
        {
            var d = svc.GetDetail(id);
            if (d is not null)
            {
                Id = d.Id;
                CustomerType = d.CustomerType;
                Name = d.Name;
                TaxId = d.TaxId ?? "";
                Phone = d.Phone ?? "";
                Email = d.Email ?? "";
                Address = d.Address ?? "";
                Notes = d.Notes ?? "";
                CreditLimit = d.CreditLimit;
                ContactTitle = d.ContactTitle ?? "";
                parentId = d.ParentCustomerId;
            }
        }
        // The customer itself is left out of its own company list.
        foreach (var c in svc.GetCompanies().Where(c => c.Id != Id))
            Companies.Add(c);
        // A parent not present in Companies leaves SelectedCompany null, and a later save then
        // writes no parent.
        if (parentId is { } pid)
            SelectedCompany = Companies.FirstOrDefault(c => c.Id == pid);

        // Mevcut kurumsal müşteride çalışan listesini doldur
        if (ShowContacts)
        {
            foreach (var c in svc.GetContacts(Id))
                Contacts.Add(c);
        }
    }


    /// <summary>Kaydet mantığı — Kaydet ve Uygula ikisi de bunu çağırır.
    /// Başarı özeti <see cref="StatusInfo"/>'ya, uyarı <see cref="Info"/>'ya yazılır.
    /// Kayıt yapıldıysa true döner.</summary>
    private bool SaveCore()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            Info = "Ad / Kurum adı zorunlu";
            return false;
        }
        // A Bireysel customer cannot be linked to itself.
        if (IsBireysel && SelectedCompany is not null && SelectedCompany.Id == Id)
        {
            Info = "Bir müşteri kendi kendine bağlı olamaz";
            return false;
        }
        // Blank optional fields are stored as null and the rest are trimmed. The parent and the
        // contact title are kept only for Bireysel.
        var detail = new CustomerDetail(
            Id, Name.Trim(), CustomerType,
            string.IsNullOrWhiteSpace(TaxId) ? null : TaxId.Trim(),
            string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim(),
            string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
            string.IsNullOrWhiteSpace(Address) ? null : Address.Trim(),
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(), CreditLimit,
            IsBireysel ? SelectedCompany?.Id : null,
            IsBireysel && !string.IsNullOrWhiteSpace(ContactTitle)
                ? ContactTitle.Trim() : null);
        // This is captured before SaveDetail overwrites Id with the stored id.
        var wasNew = detail.Id == 0;
        Id = _svc.SaveDetail(detail);
        var keepOpen = false;

        // Devir bakiyesi — yalnız YENİ müşteride, izinle.
        // Hata müşteri kaydını GERİ ALMAZ; uyarı Info'da kalır.
        if (wasNew && OpeningBalance > 0)
        {
            // A denied permission still keeps the saved customer and only skips the opening
            // balance.
            if (!Permissions.EnsureCode("eylem.devir_bakiye", "Devir bakiyesi girişi"))
            {
                StatusInfo = "Kaydedildi — devir bakiyesi İZİN alınamadığı için atlandı";
            }
            else
            {
                try
                {
                    var addBal = AddOpeningBalanceOverride
                        ?? DefaultAddOpeningBalance;
                    addBal(Id, OpeningBalance, OpeningIsDebit, null);
                    StatusInfo = $"Kaydedildi — devir bakiyesi işlendi (₺{OpeningBalance:N2})";
                }
                catch (Exception ex)
                {
                    StatusInfo = null;
                    Info = "Müşteri kaydedildi ama devir bakiyesi EKLENEMEDİ (" + ex.Message + ") — Hesap Hareketleri > Devir Gir ile girin.";
                    // This keeps Info from being cleared below and stops Save from closing, so the
                    // warning stays visible.
                    keepOpen = true;
                }
            }
        }
        else
        {
            StatusInfo = "Kaydedildi";
        }
        // Kısmi uyarı yoksa Info temizlenir.
        if (!keepOpen) Info = null;
        // After the first save Id is non-zero, so the opening balance field hides.
        OnPropertyChanged(nameof(ShowOpeningBalance));  // kayıttan sonra devir alanı gizlenir
        return true;
    }

    /// <summary>Kaydet: kaydet + kapat (kullanıcı listeye geri döner, başarı görünür);
    /// kısmi uyarı (Info) varsa kart açık kalır ki uyarı görülsün.</summary>
    [RelayCommand]
    private void Save()
    {
        // The card closes only when saving succeeded and no partial-failure warning is left in
        // Info.
        if (SaveCore() && Info == null) RequestClose?.Invoke(true);
    }

    /// <summary>Uygula: kaydet + AÇIK kal — başarı mesajı görünür, kullanıcı kartta devam eder.</summary>
    [RelayCommand]
    private void Apply()
    {
        // Old success text is cleared first so a failed validation does not show it next to the
        // warning.
        StatusInfo = null;
        SaveCore();
    }

    /// <summary>İptal: kapat, DEĞİŞİKLİK KAYDETME.</summary>
    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    // Hesap Hareketleri kısayolu — yalnız mevcut müşteride.
    [RelayCommand]
    private void ShowAccountMovements()
    {
        // A customer not yet saved has no ledger to open.
        if (!IsExisting) return; // mevcut müşteri yoksa hesap hareketi yok
        CustomerAccountWindow.Open(Id);
    }

    /// <summary>Pencereyi kapat — parametre true = kaydedildi.</summary>
    public event Action<bool>? RequestClose;
}
