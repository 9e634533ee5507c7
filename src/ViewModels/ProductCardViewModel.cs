/*
 * Backs a product card dialog that is used both to create a product and to edit one. The
 * constructor loads an existing product's detail, along with the category, supplier and secondary
 * barcode lists, into bindable properties. Prices are edited as separate lira and kuruş text
 * fields: they are split on load and recomposed on save. SaveCore validates the input, writes the
 * detail through ProductService, and then applies any pending image change, saving the detail a
 * second time if the stored image path changed. Save raises RequestClose(true) after a successful
 * save, while Apply saves and leaves the card open.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Views.Products;
using Microsoft.Win32;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Yeni ürün kartı + ürün düzenleme için paylaşılan ViewModel.
/// </summary>
public partial class ProductCardViewModel : ObservableObject
{
    private readonly ProductService _svc;
    private readonly CariService _cariSvc;
    /// <summary>
    /// Id is 0 for a new card, and SaveCore replaces it with the value returned by SaveDetail.
    /// After the first save the card behaves as an edit card: IsExisting becomes true, and
    /// secondary barcodes and waste are enabled.
    /// </summary>
    public int Id { get; private set; } // 0: yeni kart, aksi halde düzenleme (yeni kartta Kaydet ile sonradan üretilir)
    public bool IsExisting => Id != 0;

    /// <summary>
    /// Kart açıldığında (ya da son kayıtta) okunan stok adedi; kayıtta ProductDetail ile birlikte gönderilir.
    /// </summary>
    private int? _loadedQuantity;

    public event Action<bool>? RequestClose; // true: Kaydet, false: İptal

    /// <summary>Maliyet (alış fiyatı) görme yetkisi.</summary>
    public bool CanSeeCost => CybeZa.WPF.Services.Session.HasPermission("alan.maliyet");

    /// <summary>
    /// Info carries validation and command messages, while StatusInfo carries only the result of
    /// the last save; Apply clears StatusInfo before saving.
    /// </summary>
    [ObservableProperty] private string? _info;
    [ObservableProperty] private string? _statusInfo;
    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _barcode = "";

    [ObservableProperty]
    private string _category = "";

    /// <summary>
    /// Categories added through AddCategory go only into this list, so the service sees a new name
    /// only as this product's Category when it is saved.
    /// </summary>
    public ObservableCollection<string> Categories { get; } = new();
    [ObservableProperty] private bool _isAddingCategory;
    [ObservableProperty] private string _newCategoryName = "";

    [ObservableProperty]
    private string _unit = "";

    public ObservableCollection<SupplierOption> Companies { get; } = new();
    [ObservableProperty] private SupplierOption? _selectedCompany;

    [ObservableProperty]
    private int _quantity;

    [ObservableProperty]
    private int _minStock;

    [ObservableProperty]
    private string _shelfLocation = "";

    /// <summary>
    /// The lira and kuruş texts are kept apart and combined only by TryComposePrice at save time,
    /// so invalid text stays editable until then.
    /// </summary>
    [ObservableProperty]
    private string _priceLira = "";

    [ObservableProperty]
    private string _priceKurus = "";

    [ObservableProperty]
    private string _purchaseLira = "";

    [ObservableProperty]
    private string _purchaseKurus = "";

    [ObservableProperty]
    private decimal _vatRate = 20m;

    public decimal[] VatRates { get; } = { 0m, 1m, 8m, 10m, 18m, 20m };

    [ObservableProperty] private string _quickKey = "";

    public ObservableCollection<string> SecondaryBarcodes { get; } = new();
    [ObservableProperty] private string _newSecondaryBarcode = "";

    [ObservableProperty]
    private bool _isService;

    [ObservableProperty] private bool _posVisible = true;

    /// <summary>Ürün görselinin kayıtlı yolu.</summary>
    [ObservableProperty]
    private string? _imagePath;

    /// <summary>
    /// The picked file is not copied until SaveCore runs, because the store needs the product Id.
    /// It is cleared after every save and by RemoveImage.
    /// </summary>
    private string? _pendingImageSourceFile; // PickImage ile seçilen kaynak dosya; Save'de kopyalanır
    [ObservableProperty]
    private bool _imageRemoved;

    /// <summary>Kart üzerinden seçilen bekleyen görsel dosyası (kaydedilmeden önce de) önizlemede gösterilir.</summary>
    public string? EffectiveImageSource => ImageRemoved ? null : (_pendingImageSourceFile ?? ImagePath);

    public bool HasImage => !string.IsNullOrWhiteSpace(EffectiveImageSource);

    public bool CanWaste => IsExisting && !IsService;

    /// <summary>
    /// CanWaste also depends on IsExisting, which has no change notification of its own, so
    /// SaveCore raises both names by hand after assigning Id.
    /// </summary>
    partial void OnIsServiceChanged(bool value) => OnPropertyChanged(nameof(CanWaste));

    /// <summary>
    /// EffectiveImageSource and HasImage are computed values. They are raised here, and PickImage
    /// and RemoveImage raise them too, because the pending file and ImageRemoved have no hooks of
    /// their own.
    /// </summary>
    partial void OnImagePathChanged(string? value)
    {
        OnPropertyChanged(nameof(EffectiveImageSource));
        OnPropertyChanged(nameof(HasImage));
    }

    public ProductCardViewModel(ProductService svc, CariService cariSvc, int? productId)
    {
        _svc = svc;
        _cariSvc = cariSvc;

        int? companyId = null;
        // Only a nonzero id whose detail is found gets loaded. A null id, 0, or a product that is
        // not found leaves a blank new card with Id 0.
        if (productId is { } pid && pid != 0 &&
            svc.GetDetail(pid) is { } d)
        {
            Id = d.Id;
            Name = d.Name;
            Barcode = d.Barcode ?? "";
            Category = d.Category ?? "";
            Unit = d.Unit ?? "";
            Quantity = d.Quantity;
            _loadedQuantity = d.Quantity;
            MinStock = d.MinStock;
            ShelfLocation = d.ShelfLocation ?? "";
            (PriceLira, PriceKurus) = Split(d.Price);
            (PurchaseLira, PurchaseKurus) = Split(d.PurchasePrice);
            VatRate = d.VatRate;
            IsService = d.IsService;
            // A missing quick key is shown as empty text, and SaveCore turns empty or non-numeric
            // text back into null.
            QuickKey = d.QuickKey?.ToString() ?? "";
            PosVisible = d.PosVisible;
            ImagePath = d.ImagePath;
            companyId = d.CompanyId;
        }

        foreach (var c in svc.GetCategories()) Categories.Add(c);
        if (!string.IsNullOrWhiteSpace(Category) && !Categories.Contains(Category))
            Categories.Insert(0, Category); // serbest alan: var olan kategori kartında da korunsun

        foreach (var s in cariSvc.GetSuppliers()) Companies.Add(s);
        // If the stored company is not in the supplier list, SelectedCompany stays null, and the
        // next save writes no company.
        if (companyId is { } cid)
            SelectedCompany = Companies.FirstOrDefault(c => c.Id == cid);

        if (IsExisting)
            foreach (var b in svc.GetSecondaryBarcodes(Id)) SecondaryBarcodes.Add(b);
    }

    [RelayCommand]
    private void ClearCompany() => SelectedCompany = null; // ürünün firmasını kaldır/sıfırla

    [RelayCommand]
    private void AddSecondaryBarcode()
    {
        // The checks run in order: blank input is ignored; a new card is refused; a duplicate
        // already in the local list is refused; and finally a false result from the service leaves
        // the list and the input box unchanged.
        var value = NewSecondaryBarcode.Trim();
        if (value.Length == 0) return;
        if (!IsExisting) { Info = "Önce ürünü kaydedin, sonra ek barkod ekleyebilirsiniz."; return; }
        if (SecondaryBarcodes.Contains(value)) { Info = "Bu barkod zaten ek barkod listesinde."; return; }
        if (!_svc.AddSecondaryBarcode(Id, value)) { Info = "Bu barkod başka bir üründe zaten kullanılıyor."; return; }
        SecondaryBarcodes.Add(value);
        NewSecondaryBarcode = "";
        Info = null;
    }

    [RelayCommand]
    private void RemoveSecondaryBarcode(string barcode)
    {
        _svc.RemoveSecondaryBarcode(Id, barcode);
        SecondaryBarcodes.Remove(barcode);
    }

    [RelayCommand]
    private void GenerateBarcode()
    {
        // Ana barkod doluysa üzerine yazılmaz; ek barkod üretimi ayrı komutla yapılır.
        if (Barcode.Trim().Length > 0)
        {
            Info = "Barkod alanı dolu — yeni bir barkod üretmek için Ek Barkodlar bölümündeki Üret'i kullanın.";
            return;
        }
        // The generated barcode only fills the field. It is persisted on save, where
        // IsBarcodeTaken checks it again.
        Barcode = _svc.GenerateUniqueBarcode();
        Info = "✓ Mağaza-içi barkod üretildi — Kaydet ile kalıcı olur.";
    }

    [RelayCommand]
    private void GenerateSecondaryBarcode()
    {
        if (!IsExisting) { Info = "Önce ürünü kaydedin, sonra ek barkod üretebilirsiniz."; return; }
        var value = _svc.GenerateUniqueBarcode();
        // Unlike the main barcode, a generated secondary barcode is written to the service
        // immediately.
        if (!_svc.AddSecondaryBarcode(Id, value)) { Info = "Barkod üretilemedi — yeniden deneyin."; return; }
        SecondaryBarcodes.Add(value);
        Info = $"✓ Yeni ek barkod üretildi: {value}";
    }

    /// <summary>
    /// Each failed check sets Info and returns false before anything is written. The order is:
    /// name, sales price, purchase price, then barcode.
    /// </summary>
    private bool SaveCore()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            Info = "Ürün adı zorunlu";
            return false;
        }
        // For example, lira "12" with kuruş "5" becomes 12.05, not 12.50. Kuruş "150" or "ab"
        // fails here.
        if (!TryComposePrice(PriceLira, PriceKurus, out var price))
        {
            Info = "Satış fiyatı geçersiz (kuruş 0-99 arası rakam olmalı)";
            return false;
        }
        // Only the sales price must be positive; a purchase price of 0 passes.
        if (price <= 0)
        {
            Info = "Satış fiyatı 0'dan büyük olmalı";
            return false;
        }
        if (!TryComposePrice(PurchaseLira, PurchaseKurus, out var purchasePrice))
        {
            Info = "Alış fiyatı geçersiz (kuruş 0-99 arası rakam olmalı)";
            return false;
        }
        // Ana barkod hizmet olmayan ürünlerde zorunlu.
        var barcode = Barcode.Trim();
        if (barcode.Length == 0 && !IsService)
        {
            Info = "Barkod zorunlu — ürünün barkodunu okutun ya da Üret ile mağaza-içi barkod oluşturun.";
            return false;
        }
        // The card's own Id is passed along with the barcode, so the product's current barcode is
        // checked against other products.
        if (barcode.Length > 0 && _svc.IsBarcodeTaken(barcode, Id))
        {
            Info = "Bu barkod başka bir üründe zaten kullanılıyor.";
            return false;
        }
        int? quickKey = int.TryParse(QuickKey, out var k) ? k : null;
        var detail = new ProductDetail(Id, Name.Trim(), Barcode, Category, Unit, Quantity, MinStock,
            ShelfLocation, price, purchasePrice, VatRate, IsService, quickKey, PosVisible,
            ImagePath, SelectedCompany?.Id, _loadedQuantity);
        // The image is stored only after this call, because a new product has no Id until
        // SaveDetail returns it.
        Id = _svc.SaveDetail(detail);
        OnPropertyChanged(nameof(IsExisting));
        OnPropertyChanged(nameof(CanWaste));
        _loadedQuantity = Quantity; // sonraki Kaydet bu adetle karşılaştırılır
        var newImagePath = ImagePath;
        // Reset on every save, so an earlier failure is not reported again.
        _imageSaveFailed = false;
        if (ImageRemoved)
        {
            if (!string.IsNullOrWhiteSpace(ImagePath))
                ProductImageStore.Delete(ImagePath);
            newImagePath = null;
        }
        else if (_pendingImageSourceFile is not null)
        {
            // The image is stored under the product Id. A null result means the copy failed, while
            // the product record is already saved.
            var stored = ProductImageStore.Save(Id, _pendingImageSourceFile);
            if (stored is not null)
            {
                // The old file is deleted only when a different path was stored, so re-saving to
                // the same path keeps the file.
                if (!string.IsNullOrWhiteSpace(ImagePath) && ImagePath != stored)
                    ProductImageStore.Delete(ImagePath);
                newImagePath = stored;
            }
            else
            {
                // Ürün kaydedildi ama görsel kopyalanamadı; sonuç mesajı + StatusInfo ile kullanıcı görsün.
                _imageSaveFailed = true;
            }
        }
        // A second SaveDetail runs only when the image path changed. The with-expression sets Id
        // because detail still holds 0 for a product that was new.
        if (newImagePath != ImagePath)
        {
            _svc.SaveDetail(detail with { Id = Id, ImagePath = newImagePath });
            ImagePath = newImagePath;
        }

        // The pending file is dropped even when copying failed, so the user has to pick the image
        // again.
        _pendingImageSourceFile = null;
        ImageRemoved = false;
        Info = null;
        StatusInfo = _imageSaveFailed ? "Kaydedildi — ⚠ görsel kaydedilemedi, karttan yeniden seçin" : "Kaydedildi";
        return true;
    }

    [RelayCommand]
    private void Save()
    {
        if (!SaveCore()) return;
        // The warning is shown only when the product itself was saved, and the dialog still closes
        // afterwards.
        if (_imageSaveFailed)
        {
            System.Windows.MessageBox.Show(
                "Ürün kaydedildi ancak görsel kaydedilemedi (dosya okunamadı ya da " +
                "kopyalanamadı).\nGörseli ürün kartından yeniden seçebilirsiniz.",
                "Ürün Kartı",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Apply()
    {
        StatusInfo = null;
        // The result is ignored: a failed validation shows in Info and the card stays open.
        SaveCore();
    }

    /// <summary>Son kayıtta seçilen görselin kopyalanamadığını gösterir.</summary>
    private bool _imageSaveFailed;

    [RelayCommand]
    private void PickImage()
    {
        var dlg = new OpenFileDialog { Filter = "Görsel (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png" };
        if (dlg.ShowDialog() != true) return;
        _pendingImageSourceFile = dlg.FileName;
        ImageRemoved = false;
        OnPropertyChanged(nameof(EffectiveImageSource));
        OnPropertyChanged(nameof(HasImage));
    }

    [RelayCommand]
    private void RemoveImage()
    {
        _pendingImageSourceFile = null;
        ImageRemoved = true;
        OnPropertyChanged(nameof(EffectiveImageSource));
        OnPropertyChanged(nameof(HasImage));
    }

    /// <summary>Lira ve kuruş metinlerinden fiyat oluşturur; boş lira 0, boş kuruş 0 sayılır.</summary>
    private static bool TryComposePrice(string liraText, string kurusText, out decimal value)
    {
        value = 0;
        liraText = (liraText ?? "").Trim();
        kurusText = (kurusText ?? "").Trim();

        // Empty lira text counts as 0, and negative or non-integer text such as "12,5" is
        // rejected.
        if (!int.TryParse(liraText.Length == 0 ? "0" : liraText, out int lira) || lira < 0)
            return false;

        int kurus = 0;
        if (kurusText.Length > 0 && (!int.TryParse(kurusText, out kurus) || kurus < 0 || kurus > 99))
            return false;

        // For example, lira 3 and kuruş 7 give 3 + 7/100 = 3.07.
        value = lira + kurus / 100m;
        return true;
    }

    private static (string lira, string kurus) Split(decimal value)
    {
        // For example, 12.5 gives ("12", "50"). 9.996 rounds to 100 kuruş, which carries over to
        // give ("10", "00").
        var tam = (long)Math.Floor(value);
        var kr = (int)Math.Round((value - tam) * 100, MidpointRounding.AwayFromZero);
        if (kr >= 100) { tam += 1; kr -= 100; }
        return (tam.ToString(), kr.ToString("D2"));
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    [RelayCommand]
    private void ToggleAddCategory()
    {
        IsAddingCategory = !IsAddingCategory;
        NewCategoryName = "";
    }

    [RelayCommand]
    private void AddCategory()
    {
        var name = NewCategoryName.Trim();
        if (name.Length == 0) return;
        // An existing name is not added twice, but it still becomes the selected category.
        if (!Categories.Contains(name)) Categories.Add(name);
        Category = name;
        IsAddingCategory = false;
        NewCategoryName = "";
    }

    [RelayCommand]
    private void CancelAddCategory()
    {
        IsAddingCategory = false;
        NewCategoryName = "";
    }

    [RelayCommand]
    private void ShowMovements()
    {
        // A new card has no Id yet, so there are no movements to show.
        if (!IsExisting) return;
        ProductMovementsWindow.Open(Id, Name, Barcode);
    }

    /// <summary>Fire penceresini açar; fire kaydedildiyse stok adedini yeniden okur.</summary>
    [RelayCommand]
    private void Waste()
    {
        if (!CanWaste) return;
        if (!WasteWindow.Open(Id, Name, Quantity)) return;
        // Both values are re-read after a recorded waste, so the next save compares against the
        // post-waste stock rather than the count from when the card was opened.
        if (_svc.GetDetail(Id) is { } updated) { Quantity = updated.Quantity; _loadedQuantity = updated.Quantity; }
    }
}
