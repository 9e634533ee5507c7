/*
 * Backs a workspace tab that creates or edits one supplier. The constructor loads the supplier's
 * fields and recent purchase and return history through the two services. The three commands all
 * depend on SaveCore's result: Save closes the tab through RequestClose(true) only on success,
 * Apply stays open, and Cancel raises RequestClose(false). Errors go to Info, and a successful
 * save sets StatusInfo.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>Yeni tedarikçi kartı (workspace sekmesi).</summary>
public partial class SupplierCardViewModel : ObservableObject
{
    private readonly CariService _svc;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _taxId = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _notes = "";

    [ObservableProperty] private string? _info;
    [ObservableProperty] private bool _hasRecent;
    [ObservableProperty] private string? _statusInfo;

    /// <summary>Bu tedarikçiye ait son alım/iade kayıtları.</summary>
    public ObservableCollection<SupplierPurchaseRow> Recent { get; } = [];

    public SupplierCardViewModel(CariService svc, PurchaseService purchaseSvc, int? supplierId)
    {
        _svc = svc;
        // A null or zero id means a new supplier; if the detail lookup returns null, Id stays 0
        // and the card also behaves as new.
        if (supplierId is int id and not 0)
        {
            var d = svc.GetSupplierDetail(id);
            if (d != null)
            {
                Id = d.Id;
                Name = d.Name;
                TaxId = d.TaxId ?? "";
                Phone = d.Phone ?? "";
                Email = d.Email ?? "";
                Address = d.Address ?? "";
                Notes = d.Notes ?? "";
            }
        }
        if (IsExisting)
        {
            // History is read once here, capped by the argument 20, and any DocType other than
            // "purchase" is labelled as a return; a supplier first created through Apply gets no
            // history until the card is reopened.
            var hist = purchaseSvc.GetForSupplier(Id, 20);
            foreach (var p in hist)
                Recent.Add(new SupplierPurchaseRow(
                    p.Date, p.DocType == "purchase" ? "Alış" : "İade", p.InvoiceNo, p.Total));
            HasRecent = Recent.Count > 0;
        }
    }

    /// <summary>Mevcut tedarikçi (düzenleme).</summary>
    public int Id { get; private set; }
    public bool IsExisting => Id != 0;

    public event Action<bool>? RequestClose;

    /// <summary>Doğrulayıp kaydet. Hata varsa bilgi mesajı set'ler ve false döner, başarıda true döner.</summary>
    private bool SaveCore()
    {
        // A blank or whitespace name stops the save before the service is called.
        if (string.IsNullOrWhiteSpace(Name)) { Info = "Ünvan zorunlu"; return false; }
        try
        {
            // Optional fields that are blank or whitespace are sent as null, and the rest are
            // trimmed.
            var sup = new SupplierDetail(Id, Name.Trim(),
                string.IsNullOrWhiteSpace(TaxId) ? null : TaxId.Trim(),
                string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim(),
                string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
                string.IsNullOrWhiteSpace(Address) ? null : Address.Trim(),
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
            // The returned id replaces Id, so IsExisting becomes true and later saves pass that
            // id.
            Id = _svc.SaveSupplier(sup);
            Info = null;
            StatusInfo = "Kaydedildi";
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into a message; any other exception
            // propagates to the caller.
            Info = ex.Message;
            return false;
        }
    }

    [RelayCommand]
    private void Save()
    {
        if (SaveCore()) RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Apply()
    {
        // Cleared first so that a failed apply does not leave an earlier "saved" message on
        // screen.
        StatusInfo = null;
        SaveCore();
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
