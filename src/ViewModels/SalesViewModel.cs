/*
 * Backs the point-of-sale screen: it keeps a cart of lines, recalculates totals and the VAT
 * breakdown whenever the cart or the cart discount changes, and records the sale through
 * SalesService, with an optional receipt print. Products reach the cart in four ways: barcode or
 * text search, the category tile board filled from a background catalog load, the quick-add panel
 * for unknown barcodes, or a saved school list. A sale runs as a chain of checks before anything
 * is saved: credit customer, discount permission and limit, stock, then credit limit. The stock
 * and credit-limit checks warn on the first press and go ahead on the second. Any cart change
 * clears those confirmations, the split-payment state and the payment panel. Status text goes into
 * LastSaleInfo, and its first symbol sets the message kind.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Models;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Auth;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Diagnostics;
using CybeZa.WPF.Services.Mobile;
using CybeZa.WPF.Services.Printing;
using CybeZa.WPF.Views.Sales;
using CybeZa.WPF.Views.Products;
using CybeZa.WPF.Views.Users;

namespace CybeZa.WPF.ViewModels;

public partial class SalesViewModel : BaseViewModel
{
    /// <summary>Canlı POS örneği.</summary>
    public static SalesViewModel? Active;

    /// <summary>
    /// Filled by OnSearchQueryChanged with at most 12 matches. It is emptied on every query change,
    /// so clearing SearchQuery also clears the list.
    /// </summary>
    public ObservableCollection<ProductSearchResultModel> SearchResults { get; } = new();
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private bool _isSearchOpen;
    /// <summary>"Diğer" = kategorisiz ürünlerin sanal kategorisi.</summary>
    private const string DigerKategori = "Diğer";
    /// <summary>
    /// The full product snapshot from the last catalog load. LoadPosProducts filters this in
    /// memory, so tile prices and stock are only as fresh as that load.
    /// </summary>
    private List<ProductRow> _catalog = new();
    [ObservableProperty] private string _selectedCategory = "";
    [ObservableProperty] private bool _isCatalogLoading;
    /// <summary>
    /// Stays non-null once a load has started, even after it finishes or fails, so
    /// BeginLoadPosCatalog starts at most one background load per instance.
    /// </summary>
    internal Task? CatalogLoadTask;
    public ObservableCollection<string> PosCategories { get; } = new();
    public ObservableCollection<ProductRow> PosProducts { get; } = new();
    /// <summary>
    /// All category names, used for pickers such as the quick-add category. PosCategories holds
    /// only the categories shown as tiles on the board.
    /// </summary>
    public ObservableCollection<string> Categories { get; } = new();
    [ObservableProperty] private bool _isQuickAddOpen;
    [ObservableProperty] private string _quickAddBarcode = "";
    [ObservableProperty] private string _quickAddName = "";
    [ObservableProperty] private decimal _quickAddPrice;
    /// <summary>
    /// The default of 20 matches the value SubmitSearch resets to each time the quick-add panel
    /// opens.
    /// </summary>
    [ObservableProperty] private decimal _quickAddVatRate = 20m;
    [ObservableProperty] private string _quickAddCategory = "";
    /// <summary>
    /// The VAT rates offered in the quick-add picker.
    /// </summary>
    public decimal[] VatRates { get; } = { 0m, 1m, 8m, 10m, 18m, 20m };

    private readonly ProductService _products = new(() => new EczaDbContext());
    private readonly CategoryService _categories = new(() => new EczaDbContext());

    public ObservableCollection<CartLineModel> Cart { get; } = new();

    /// <summary>
    /// Synchronous version of the catalog load. It fetches through DbRetry.Run, applies the result
    /// on the calling thread and records the elapsed seconds under the startup clock's "katalog"
    /// entry.
    /// </summary>
    private void LoadPosCatalog()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var snapshot = DbRetry.Run(FetchPosCatalog);
        ApplyPosCatalog(snapshot);
        App.StartupClock.MarkSub("anaekran", "katalog", sw.Elapsed.TotalSeconds);
    }

    [ObservableProperty] private CartLineModel? _selectedLine;

    public void BeginLoadPosCatalog()
    {
        // Guard so repeated calls, including the one from the constructor, never start a second
        // load.
        if (CatalogLoadTask is not null) return;
        IsCatalogLoading = true;
        CatalogLoadTask = LoadPosCatalogInBackgroundAsync();
    }

    private async Task LoadPosCatalogInBackgroundAsync()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The database reads run on the thread pool. ApplyPosCatalog runs after the await, on
            // the caller's context, because it fills bound collections.
            ApplyPosCatalog(await Task.Run(() => DbRetry.Run(FetchPosCatalog)));
            App.StartupClock.MarkSub("anaekran", "katalog", sw.Elapsed.TotalSeconds);
        }
        catch (Exception ex)
        {
            // On failure the board stays empty. Barcode sales still work because they query the
            // product service directly.
            CrashReporter.LogNote("POS katalog arka plan yüklemesi başarısız: " + ex.Message);
            LastSaleInfo = "⚠ Ürün panosu yüklenemedi — barkodla satış çalışır; düzelmezse programı yeniden başlatın.";
        }
        finally
        {
            // Always cleared, so a loading indicator never stays on after either success or
            // failure.
            IsCatalogLoading = false;
        }
    }

    /// <summary>
    /// Loads only the category names, not the full catalog, so pickers have data before the
    /// background load finishes. Errors are logged and otherwise ignored.
    /// </summary>
    internal void LoadCategoriesLight()
    {
        try
        {
            Categories.Clear();
            foreach (var c in DbRetry.Run(_products.GetCategories)) Categories.Add(c);
        }
        catch (Exception ex)
        {
            CrashReporter.LogNote("POS kategori yüklemesi başarısız: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs off the UI thread. It only reads and bundles results, and never touches bound
    /// collections. POS categories come from the category service, ordered by the popularity list
    /// that the product service supplies.
    /// </summary>
    private PosCatalogSnapshot FetchPosCatalog()
    {
        var catalog   = _products.GetAll();
        var cats      = _products.GetCategories();
        var posCats   = _categories.GetPosCategories(_products.GetCategoriesByPopularity());
        return new PosCatalogSnapshot(catalog, cats, posCats);
    }

    internal void ApplyPosCatalog(PosCatalogSnapshot snapshot)
    {
        // Replaces the snapshot, then rebuilds both category lists. The uncategorised tile is
        // added at the end only when at least one product has a blank category.
        _catalog = snapshot.Catalog;
        Categories.Clear();
        foreach (var c in snapshot.Categories) Categories.Add(c);
        PosCategories.Clear();
        foreach (var c in snapshot.PosCategories) PosCategories.Add(c);
        if (_catalog.Any(p => string.IsNullOrWhiteSpace(p.Category))) PosCategories.Add(DigerKategori);
        // Keeps the current tile if it still exists, otherwise falls back to the first tile, or to
        // an empty string when there are none.
        SelectedCategory = PosCategories.Contains(SelectedCategory) ? SelectedCategory
            : PosCategories.Count > 0 ? PosCategories[0] : "";
        // Called directly as well as through OnSelectedCategoryChanged, because that handler does
        // not run when the selection keeps its value, and the products would then go stale.
        LoadPosProducts();
    }

    private void LoadPosProducts()
    {
        IEnumerable<ProductRow> basedOnSelected = SelectedCategory == DigerKategori
            ? _catalog.Where(p => string.IsNullOrWhiteSpace(p.Category))     // kategorisiz ürünler
            : _catalog.Where(p => p.Category == SelectedCategory);
        // Hidden products are dropped. Because false sorts before true, products with a QuickKey
        // come first in key order, and the rest follow by name. For example, keys 2 and 1 plus an
        // unkeyed "Ayran" are shown as 1, 2, Ayran.
        var filtered = basedOnSelected.Where(p => p.PosVisible).OrderBy(p => !p.QuickKey.HasValue).ThenBy(p => p.QuickKey).ThenBy(p => p.Name).ToList();
        PosProducts.Clear();
        foreach (var r in filtered) PosProducts.Add(r);
    }

    partial void OnSelectedCategoryChanged(string value) => LoadPosProducts();

    partial void OnSearchQueryChanged(string value)
    {
        SearchResults.Clear();
        // A null or whitespace-only query closes the dropdown without searching.
        var q = value?.Trim() ?? "";
        if (q.Length == 0) { IsSearchOpen = false; return; }
        foreach (var r in _products.Search(q, 12))
            SearchResults.Add(new ProductSearchResultModel
            {
                Id = r.Id.ToString(), Name = r.Name, Category = r.Category ?? "",
                Barcode = r.Barcode ?? "", Price = r.Price, Stock = r.Quantity,
                Initials = r.Name.Length >= 2 ? r.Name[..2].ToUpper() : r.Name.ToUpper(),
                VatRate = r.VatRate, IsService = r.IsService,
            });
        // The dropdown opens only when something matched.
        IsSearchOpen = SearchResults.Count > 0;
    }

    [RelayCommand] private void AddToCart(ProductSearchResultModel d)
    {
        // Always adds a new line with quantity 1, even when the product is already in the cart.
        // AddQuick is the path that merges repeats.
        Cart.Add(new CartLineModel { Id = d.Id, Name = d.Name, Stock = d.Stock, UnitPrice = d.Price, VatRate = d.VatRate, IsService = d.IsService, Barcode = d.Barcode, Qty = 1 });
        SearchQuery = ""; IsSearchOpen = false;
    }

    [RelayCommand] private void AddQuick(ProductRow r)
    {
        // Cart line ids are strings, so the product's int id is compared in string form.
        var existing = Cart.FirstOrDefault(c => c.Id == r.Id.ToString());
        if (existing is not null) { existing.Qty++; Recalculate(); return; }
        // When the detail lookup returns nothing, the line keeps the price and stock from the
        // board snapshot.
        if (_products.GetDetail(r.Id) is { } d) r = r with { Price = d.Price, Quantity = d.Quantity }; // pano listesi açılışta okunur: güncel fiyat ve stok
        AddRowToCart(r);
    }

    private void AddRowToCart(ProductRow r)
        => Cart.Add(new CartLineModel
        {
            Id = r.Id.ToString(), Name = r.Name, Stock = r.Quantity, UnitPrice = r.Price, VatRate = r.VatRate,
            IsService = r.IsService, Barcode = r.Barcode, Qty = 1,
        });

    // ─── Enter ile barkod okuma: tam eşleşme → sepete; tek sonuç → onu ekle;
    //     bulunamayan uzun sayısal barkod → hızlı-ürün ekranı açılır.
    [RelayCommand] private void SubmitSearch()
    {
        // The exact barcode match is checked before the dropdown results, so a barcode that also
        // matches names still adds the exact product.
        var q = SearchQuery.Trim();
        if (q.Length == 0) return;
        var hit = _products.FindByBarcode(q);
        if (hit is not null) { AddRowToCart(hit); SearchQuery = ""; IsSearchOpen = false; return; }
        // The single result comes from the dropdown that OnSearchQueryChanged filled for this same
        // text.
        if (SearchResults.Count == 1) { AddToCart(SearchResults[0]); SearchQuery = ""; IsSearchOpen = false; return; }
        if (q.Length >= 6 && q.All(char.IsDigit))
        {
            // Resets every quick-add field so values from an earlier entry never carry over.
            QuickAddBarcode = q; QuickAddName = ""; QuickAddPrice = 0; QuickAddVatRate = 20; QuickAddCategory = "";
            IsQuickAddOpen = true; SearchQuery = ""; IsSearchOpen = false;
        }
    }

    /// <summary>
    /// If validation fails the panel stays open and only the status message changes.
    /// </summary>
    [RelayCommand] private void QuickAddSave()
    {
        if (string.IsNullOrWhiteSpace(QuickAddName)) { LastSaleInfo = "⚠ Ürün adı zorunlu."; return; }
        if (QuickAddPrice <= 0) { LastSaleInfo = "⚠ Satış fiyatı 0'dan büyük olmalı."; return; }
        _products.Add(QuickAddName.Trim(), QuickAddBarcode, QuickAddCategory, 0, QuickAddPrice, QuickAddVatRate, false, null);
        // Re-reads the product by barcode after saving so the cart line carries the stored id. If
        // the lookup finds nothing, the panel still closes and nothing is added.
        var added = _products.FindByBarcode(QuickAddBarcode);
        if (added is not null) AddRowToCart(added);
        IsQuickAddOpen = false;
    }

    [RelayCommand] private void QuickAddCancel() => IsQuickAddOpen = false;

    // ─── Seçili satırın ürünüyle etiket ekranını açar.
    [RelayCommand] private void OpenLabels()
    {
        // The product id is passed through ShellNav before the tab opens so the label screen can
        // pick it up. With no usable selection the tab opens without a product.
        if (SelectedLine is not null && int.TryParse(SelectedLine.Id, out var pid))
            ShellNav.PendingLabelProductId = pid;
        ShellNav.OpenTab?.Invoke("labels", "Etiket Bas");
    }

    [RelayCommand] private void CopyLineBarcode()
    {
        if (SelectedLine is null) return;
        // Lines whose id does not parse as an int are treated as non-product lines. The same test
        // guards the other selected-line commands.
        if (!int.TryParse(SelectedLine.Id, out _)) { LastSaleInfo = "⚠ Bu satır bir ürün değil."; return; }
        if (string.IsNullOrWhiteSpace(SelectedLine.Barcode)) { LastSaleInfo = "⚠ Bu ürünün barkodu yok."; return; }
        // Clipboard access can throw at run time, so the error is shown in the status line instead
        // of escaping the command.
        try { Clipboard.SetText(SelectedLine.Barcode); }
        catch (Exception ex) { LastSaleInfo = "✗ Pano hatası: " + ex.Message; }
    }

    [RelayCommand] private void CopyLineName()
    {
        if (SelectedLine is null) return;
        if (!int.TryParse(SelectedLine.Id, out _)) { LastSaleInfo = "⚠ Bu satır bir ürün değil."; return; }
        try { Clipboard.SetText(SelectedLine.Name); }
        catch (Exception ex) { LastSaleInfo = "✗ Pano hatası: " + ex.Message; }
    }

    [RelayCommand] private void OpenLineProductCard()
    {
        if (SelectedLine is null) return;
        if (!int.TryParse(SelectedLine.Id, out var pid)) { LastSaleInfo = "⚠ Bu satır bir ürün değil."; return; }
        ProductCardWindow.Open(pid);
    }

    [RelayCommand] private void ShowLineMovements()
    {
        if (SelectedLine is null) return;
        if (!int.TryParse(SelectedLine.Id, out var pid)) { LastSaleInfo = "⚠ Bu satır bir ürün değil."; return; }
        ProductMovementsWindow.Open(pid, SelectedLine.Name, SelectedLine.Barcode);
    }

    [RelayCommand] private void RemoveSelectedLine()
    {
        if (SelectedLine is null) return;
        RemoveLine(SelectedLine);
        // Clears the selection after removal so later line commands do not act on a line that is
        // no longer in the cart.
        SelectedLine = null;
    }

    [ObservableProperty] private CustomerModel? _customer;
    [ObservableProperty] private decimal _grandTotal;
    /// <summary>
    /// Rounds to two places with halves away from zero. For example, 13.255 becomes 13.26 and
    /// -0.005 becomes -0.01.
    /// </summary>
    private static decimal R2(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);
    [ObservableProperty] private decimal _cartDiscount;
    [ObservableProperty] private decimal _totalDiscount;
    [ObservableProperty] private bool _isCustomerPickerOpen;
    [ObservableProperty] private string _customerSearchText = "";
    public ObservableCollection<CustomerRow> CustomerResults { get; } = new();

    /// <summary>
    /// Optional hook that replaces the price-choice window when set. It receives the line name, the
    /// old price and the new price.
    /// </summary>
    internal Func<string, decimal, decimal, PriceChoice>? PriceChoicePrompt;
    /// <summary>
    /// Optional hook that replaces the PIN approval window. It gets the limit reason and returns
    /// whether the discount is approved.
    /// </summary>
    internal Func<string, bool>? DiscountApprovalPrompt;
    [ObservableProperty] private PaymentMethod _selectedPayment;
    /// <summary>
    /// Optional settings source for the receipt step. When null, settings are loaded through
    /// SettingsService.
    /// </summary>
    internal Func<AppSettings>? SettingsProvider;

    public ObservableCollection<VatLine> VatBreakdown { get; } = new();
    private readonly CustomerService _customers = new(() => new EczaDbContext());
    private readonly PermissionService _discountLimits = new(() => new EczaDbContext());
    private readonly SalesService _sales = new(() => new EczaDbContext());
    [ObservableProperty] private string _lastSaleInfo = "";

    private readonly SchoolListService _schoolLists = new(() => new EczaDbContext());
    public ObservableCollection<SchoolListSummary> SchoolLists { get; } = new();
    [ObservableProperty] private bool _isSaveListOpen;
    [ObservableProperty] private string _saveListName = "";
    [ObservableProperty] private string _saveListSchool = "";
    [ObservableProperty] private string _saveListClass = "";
    [ObservableProperty] private bool _isLoadListOpen;

    public SalesViewModel()
    {
        // The last constructed instance becomes the shared Active reference.
        Active = this;
        Cart.CollectionChanged += (_, e) =>
        {
            // Each added line gets a property-change subscription so edits inside a line also
            // trigger a recalculation. Lines listed as removed are unsubscribed.
            if (e.NewItems is not null)
                foreach (CartLineModel c in e.NewItems) c.PropertyChanged += OnCartLineChanged;
            if (e.OldItems is not null)
                foreach (CartLineModel c in e.OldItems) c.PropertyChanged -= OnCartLineChanged;
            Recalculate();
        };
        Recalculate();
        LoadCategoriesLight();
        BeginLoadPosCatalog();
    }

    // Satır miktarı/fiyatı/iskontosu değişince tüm sepet yeniden hesaplanır.
    private void OnCartLineChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to quantity, price or discount affect totals, so other line property
        // changes are ignored.
        if (e.PropertyName is nameof(CartLineModel.Qty) or nameof(CartLineModel.UnitPrice)
            or nameof(CartLineModel.DiscountAmount) or nameof(CartLineModel.DiscountPercent))
            Recalculate();
    }

    private void Recalculate()
    {
        SalesTotalsResult t;
        try
        {
            // When the totals helper throws InvalidOperationException, the cart discount is
            // dropped and totals are recomputed without it. Setting a nonzero discount to zero
            // also runs Recalculate again through OnCartDiscountChanged.
            t = SalesTotals.Compute(Cart, CartDiscount);
        }
        catch (InvalidOperationException ex)
        {
            LastSaleInfo = "⚠ " + ex.Message;
            CartDiscount = 0;
            t = SalesTotals.Compute(Cart, 0);
        }

        GrandTotal = t.Total;
        TotalDiscount = t.Discount;

        VatBreakdown.Clear();
        foreach (var v in t.Breakdown) VatBreakdown.Add(v);

        // A changed cart voids any earlier stock or credit-limit confirmation and any split in
        // progress, so the next sale attempt checks everything again.
        _stockConfirmed = false;
        _overLimitConfirmed = false;
        ResetSplit();
        ClosePaymentEntry();
    }

    [RelayCommand] private void RemoveLine(CartLineModel l) => Cart.Remove(l);

    [RelayCommand] private void IncrementQty(CartLineModel l) => l.Qty++;

    /// <summary>
    /// Quantity never drops below 1. Removing a line goes through RemoveLine instead.
    /// </summary>
    [RelayCommand] private void DecrementQty(CartLineModel l) { if (l.Qty > 1) l.Qty--; }

    // ─── Cari müşteri seçimi ─────────────────────────────────────────────────────

    [RelayCommand] private void OpenCustomerPicker()
    {
        CustomerSearchText = ""; CustomerResults.Clear();
        // The picker opens showing the first 8 customers, and typing narrows the list to 8
        // matches.
        foreach (var c in _customers.GetAll().Take(8)) CustomerResults.Add(c);
        IsCustomerPickerOpen = true;
    }
    partial void OnCustomerSearchTextChanged(string value)
    {
        CustomerResults.Clear();
        foreach (var c in _customers.Search(value).Take(8)) CustomerResults.Add(c);
    }
    [RelayCommand] private void PickCustomer(CustomerRow c)
    {
        // Initials are the first two letters in upper case, or the whole name when it is shorter
        // than two characters.
        Customer = new CustomerModel { Id = c.Id, Name = c.Name,
            Initials = c.Name.Length >= 2 ? c.Name[..2].ToUpper() : c.Name.ToUpper() };
        IsCustomerPickerOpen = false;
    }
    [RelayCommand] private void ClearCustomer() => Customer = null;

    public void CommitLinePrice(CartLineModel line, decimal oldPrice)
    {
        // The typed price is rounded first, so a value that rounds to the old price counts as
        // unchanged and returns early.
        var value = R2(line.UnitPrice);
        if (value == oldPrice) return;
        // Every rejected change puts the old price back on the line, so the cart never keeps an
        // invalid or unauthorised price.
        if (value <= 0) { line.UnitPrice = oldPrice; LastSaleInfo = "⚠ Geçerli bir fiyat girin."; return; }
        if (!Permissions.Ensure(Permission.PriceOverride, "Fiyat değişikliği"))
        { line.UnitPrice = oldPrice; LastSaleInfo = "⚠ Fiyat değişikliği için yetki gerekli."; return; }

        // Service lines and non-product lines take the new price with no prompt and no stored
        // update.
        if (line.IsService || !int.TryParse(line.Id, out var prodId))
        { line.UnitPrice = value; return; }

        // Permanent writes the new retail price to the product as well as the line. ThisSaleOnly
        // changes only the line. Any other answer restores the old price.
        var choice = (PriceChoicePrompt ?? PriceChoiceWindow.Open)(line.Name, oldPrice, value);
        switch (choice)
        {
            case PriceChoice.Permanent:
                line.UnitPrice = value;
                _products.UpdateRetailPrice(prodId, value);
                break;
            case PriceChoice.ThisSaleOnly:
                line.UnitPrice = value;
                break;
            default:
                line.UnitPrice = oldPrice;
                break;
        }
    }

    public void CommitLineDiscount(CartLineModel line)
    {
        // A discount only needs permission when one is present. Without permission, the amount
        // discount is cleared.
        if (line.LineDiscount <= 0) return;
        if (!Permissions.Ensure(Permission.Discount, "İskonto"))
        { line.DiscountAmount = 0; LastSaleInfo = "⚠ İskonto için yetki gerekli."; }
    }

    private bool EnsureWithinDiscountLimit(decimal discountAmount)
    {
        var user = Session.CurrentUser;
        // Without a logged-in user there is no limit to check, so the discount is allowed.
        if (user is null) return true;
        // The limit check compares the discount with the cart total built from each line total
        // rounded to two places.
        var cartTotal = Cart.Sum(c => R2(c.LineTotal));
        var (allowed, reason) = _discountLimits.CheckDiscountLimit(user, discountAmount, cartTotal);
        if (allowed) return true;
        // A refused discount can still pass with approval from the prompt hook or the PIN window.
        // Only a declined prompt blocks the sale.
        if ((DiscountApprovalPrompt ?? PatronPinWindow.Confirm)(reason ?? "İskonto limiti aşıldı")) return true;
        LastSaleInfo = "⚠ " + reason + " Yetkili onayı gerekli.";
        return false;
    }

    partial void OnSelectedPaymentChanged(PaymentMethod value)
    {
        // IsCashPayment and ChangeDue are computed properties, so they are raised by hand when the
        // payment method changes.
        OnPropertyChanged(nameof(IsCashPayment));
        OnPropertyChanged(nameof(ChangeDue));
    }

    [RelayCommand] private void PayWith(PaymentMethod m)
    {
        if (Cart.Count == 0) { LastSaleInfo = "⚠ Sepet boş — satış yapılamaz."; return; }
        SelectedPayment = m;
        ExecuteSale(null);
        // ExecuteSale empties the cart only on success. A warning or a failure leaves the cart and
        // the panel as they were.
        if (Cart.Count == 0) IsPaymentEntryOpen = false;
    }

    [RelayCommand] private void SelectPayment(PaymentMethod m)
    {
        SelectedPayment = m;
        if (IsPaymentEntryOpen) ClosePaymentEntry();
    }

    [RelayCommand] private void SaveSale()
    {
        if (Cart.Count == 0) { LastSaleInfo = "⚠ Sepet boş — satış yapılamaz."; return; }
        // While the split panel is open, Save completes the split instead of paying the whole
        // total with one method.
        if (IsPaymentEntryOpen) { CompleteSplit(); return; }
        PayWith(SelectedPayment);
    }

    [RelayCommand] private void PosTransfer()
    {
        if (Cart.Count == 0) { LastSaleInfo = "⚠ Sepet boş."; return; }
        PayWith(PaymentMethod.Kart);
    }

    [RelayCommand] private void OpenPaymentEntry()
    {
        if (Cart.Count == 0) { LastSaleInfo = "⚠ Önce sepeti doldurun."; return; }
        // Entries start at zero each time the panel opens.
        SplitNakit = 0; SplitKart = 0; SplitVeresiye = 0;
        IsPaymentEntryOpen = true;
    }
    [RelayCommand] private void ClosePaymentEntry()
    {
        SplitNakit = 0; SplitKart = 0; SplitVeresiye = 0;
        IsPaymentEntryOpen = false;
    }

    // ─── Parçalı ödeme girişi ───────────────────────────
    [ObservableProperty] private bool _isPaymentEntryOpen;
    /// <summary>
    /// Amounts typed into the split-payment panel for cash, card and the credit method.
    /// </summary>
    [ObservableProperty] private decimal _splitNakit, _splitKart, _splitVeresiye;

    public decimal SplitEntered => SplitNakit + SplitKart + SplitVeresiye;
    /// <summary>
    /// The total still to be entered. For example, a total of 150 with 100 entered leaves 50.
    /// </summary>
    public decimal SplitRemaining => R2(GrandTotal - SplitEntered);

    private void RaiseSplitTotals()
    {
        OnPropertyChanged(nameof(SplitEntered));
        OnPropertyChanged(nameof(SplitRemaining));
    }

    partial void OnSplitNakitChanged(decimal value) => RaiseSplitTotals();
    partial void OnSplitKartChanged(decimal value) => RaiseSplitTotals();
    partial void OnSplitVeresiyeChanged(decimal value) => RaiseSplitTotals();

    /// <summary>
    /// Any method other than card or cash gets the credit label.
    /// </summary>
    private static string PaymentLabel(PaymentMethod m) => m switch
    {
        PaymentMethod.Kart => "Kredi Karti",
        PaymentMethod.Nakit => "Nakit",
        _ => "Veresiye",
    };

    [RelayCommand] private void CompleteSplit()
    {
        if (Cart.Count == 0) return;

        var lines = new List<(PaymentMethod M, decimal Amount)>();
        // Amounts are rounded, and they are always collected in the order cash, card, credit. That
        // order decides which method counts as first.
        if (SplitNakit > 0) lines.Add((PaymentMethod.Nakit, R2(SplitNakit)));
        if (SplitKart > 0) lines.Add((PaymentMethod.Kart, R2(SplitKart)));
        if (SplitVeresiye > 0) lines.Add((PaymentMethod.Veresiye, R2(SplitVeresiye)));
        if (lines.Count == 0) { LastSaleInfo = "⚠ En az bir yönteme tutar girin."; return; }

        // A split may use at most two methods. Entering all three is rejected.
        if (lines.Count > 2)
        {
            LastSaleInfo = "⚠ Şimdilik en fazla iki ödeme yöntemi girilebilir.";
            return;
        }

        var sum = lines.Sum(l => l.Amount);
        // The rounded amounts must add up exactly to the rounded total. For example, 100 plus
        // 49.99 against 150 is refused with both figures shown.
        if (sum != R2(GrandTotal))
        {
            LastSaleInfo = $"⚠ Girilen toplam ₺{sum:N2} — olması gereken ₺{GrandTotal:N2}.";
            return;
        }

        if (lines.Count == 1)
        {
            SelectedPayment = lines[0].M;
            // A single cash entry is also used as the cash received for the receipt.
            if (lines[0].M == PaymentMethod.Nakit) CashReceived = lines[0].Amount;
            ExecuteSale(null);
        }
        else
        {
            // The first method and its amount are stored in fields, and ExecuteSale reads them
            // back. For example, a total of 150 with cash 100 and card 50 gives a first entry of
            // cash 100. ExecuteSale(card) then works out the second amount as 150 − 100 = 50.
            _splitFirstMethod = lines[0].M;
            _splitFirstAmount = lines[0].Amount;
            ExecuteSale(lines[1].M);
        }
        if (Cart.Count == 0) { IsPaymentEntryOpen = false; SplitNakit = 0; SplitKart = 0; SplitVeresiye = 0; }
    }

    [RelayCommand] private void CancelSplit()
    {
        ResetSplit();
        ClosePaymentEntry();
    }

    /// <summary>
    /// Set by CompleteSplit just before ExecuteSale. ResetSplit clears them, and Recalculate calls
    /// ResetSplit on any cart change.
    /// </summary>
    private PaymentMethod? _splitFirstMethod;
    private decimal _splitFirstAmount;

    internal void ResetSplit()
    {
        _splitFirstMethod = null;
        _splitFirstAmount = 0;
    }

    /// <summary>
    /// The message kind is read from the first character of LastSaleInfo: ✓ for success, ⚠ for
    /// warning, ✗ for error, and anything else is plain info.
    /// </summary>
    public SaleInfoKind LastSaleInfoKind => LastSaleInfo.StartsWith('✓') ? SaleInfoKind.Success
        : LastSaleInfo.StartsWith('⚠') ? SaleInfoKind.Warning
        : LastSaleInfo.StartsWith('✗') ? SaleInfoKind.Error
        : SaleInfoKind.Info;

    partial void OnLastSaleInfoChanged(string value) => OnPropertyChanged(nameof(LastSaleInfoKind));

    private bool _stockConfirmed;          // Stok yetersizliğinde ilk basışta uyarı, ikincide satış
    private bool _overLimitConfirmed;      // Kredi limiti aşımında ilk basışta uyarı, ikincide satış

    private void ExecuteSale(PaymentMethod? secondMethod)
    {
        if (Cart.Count == 0) return;
        var isSplit = secondMethod.HasValue;
        // In a split the first method comes from the stored split fields. Otherwise it is the
        // selected payment.
        var firstMethod = isSplit ? _splitFirstMethod!.Value : SelectedPayment;
        var secondAmount = isSplit ? R2(GrandTotal - _splitFirstAmount) : 0m;
        // The amount put on credit: the full total when paying only by credit, the stored first
        // amount or the computed second amount in a split, and zero otherwise.
        var creditAmount = firstMethod == PaymentMethod.Veresiye ? (isSplit ? _splitFirstAmount : GrandTotal)
            : secondMethod == PaymentMethod.Veresiye ? secondAmount : 0m;

        if (creditAmount > 0 && Customer is null) { LastSaleInfo = "⚠ Veresiye için önce müşteri seçin."; return; }
        if (TotalDiscount > 0 && !Permissions.Ensure(Permission.Discount, "İskonto"))
        { LastSaleInfo = "⚠ İskonto için yetki gerekli."; return; }
        if (TotalDiscount > 0 && !EnsureWithinDiscountLimit(TotalDiscount)) return;

        // Aynı ürün birden çok satırdaysa stok, satırların toplam adediyle karşılaştırılır.
        var shortages = Cart.Where(c => !c.IsService && int.TryParse(c.Id, out _) && Cart.Where(o => o.Id == c.Id).Sum(o => o.Qty) > c.Stock)
            .DistinctBy(c => c.Id).ToList();
        if (shortages.Count > 0 && !_stockConfirmed)
        {
            LastSaleInfo = "⚠ Stok yetersiz: " + string.Join(", ", shortages.Select(s => s.Name)) + " — onaylamak için tekrar basın";
            _stockConfirmed = true;
            return;
        }

        // Runs after the stock step, so one press can confirm a stock shortage and the next can
        // raise the credit warning. A limit of 0 turns the check off.
        if (creditAmount > 0 && Customer is not null && !_overLimitConfirmed)
        {
            var customerId = Customer.Id;
            var row = _customers.GetAll().FirstOrDefault(c => c.Id == customerId);
            if (row is not null && row.CreditLimit > 0 && row.Balance + creditAmount > row.CreditLimit)
            {
                // For example, a balance of 900 plus 200 on credit against a limit of 1000 is 1100
                // > 1000, so this press only warns and the next one goes ahead.
                LastSaleInfo = $"⚠ Kredi limiti aşılıyor (bakiye ₺{row.Balance:N2} + ₺{creditAmount:N2} > limit ₺{row.CreditLimit:N2}) — onaylamak için tekrar basın";
                _overLimitConfirmed = true;
                return;
            }
        }

        // Lines whose id does not parse are sent with no product id.
        var saleLines = Cart.Select(c => new SaleLine(int.TryParse(c.Id, out var pid) ? pid : (int?)null,
            c.Name, c.Barcode, c.Qty, c.UnitPrice, c.VatRate, c.IsService, c.LineDiscount)).ToList();
        var firstLabel = PaymentLabel(firstMethod);
        var secondLabel = secondMethod.HasValue ? PaymentLabel(secondMethod.Value) : null;
        // Only a non-split cash sale with cash received uses that amount as paid. All other cases
        // record the grand total.
        var paid = isSplit ? GrandTotal
            : firstMethod == PaymentMethod.Nakit && CashReceived > 0 ? CashReceived : GrandTotal;
        var discount = TotalDiscount;

        try
        {
            var result = _sales.CompleteSale(new SaleRequest(saleLines, paid, firstLabel, Customer?.Id, Customer?.Name,
                CartDiscount, secondLabel, secondAmount));
            // Sync is notified only if a sync service instance is running.
            MobileSyncService.Current?.NotifySaleCompleted();
            LastSaleInfo = isSplit
                ? $"✓ {result.InvoiceNumber} · ₺{result.Total:N2} · {firstLabel} ₺{result.Total - secondAmount:N2} + {secondLabel} ₺{secondAmount:N2}"
                : firstMethod == PaymentMethod.Nakit && result.Change > 0
                    ? $"✓ {result.InvoiceNumber} · ₺{result.Total:N2} · Para üstü ₺{result.Change:N2}"
                    : $"✓ {result.InvoiceNumber} · ₺{result.Total:N2}";

            // Built from Cart before the cart is cleared below. The receipt is printed only when a
            // printer name is configured.
            var settings = SettingsProvider?.Invoke() ?? SettingsService.Load();
            if (!string.IsNullOrWhiteSpace(settings.PrinterName))
            {
                var receipt = new ReceiptData(settings.StoreName, settings.StoreAddress, result.InvoiceNumber,
                    DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                    Cart.Select(c => new ReceiptLine(c.Name, c.Qty, c.UnitPrice, c.LineTotal)).ToList(),
                    VatBreakdown.ToList(), result.Total, firstLabel, paid, result.Change, settings.ReceiptFooter,
                    discount, secondLabel, secondAmount, null, null, null, null);
                // A failed print keeps the sale but swaps the leading ✓ for ⚠, so the message is
                // shown as a warning.
                if (!ReceiptRouter.Print(receipt, settings.PrinterName, false, "Fiş"))
                    LastSaleInfo = "⚠" + LastSaleInfo[1..] + " · Fiş yazdırılamadı";
            }
        }
        catch (Exception ex)
        {
            // Returns before the reset, so the cart stays in place for another try.
            LastSaleInfo = "✗ Satış kaydedilemedi: " + ex.Message;
            return;
        }

        // Clearing the cart raises the collection change, which runs Recalculate and closes the
        // payment panel.
        CartDiscount = 0;
        Cart.Clear();
        CashReceived = 0;
        _stockConfirmed = false;
        _overLimitConfirmed = false;
        ResetSplit();
    }

    [RelayCommand] private void Cancel()
    {
        // Empties the cart and clears the discount, cash received, confirmations and split state
        // without recording anything.
        CartDiscount = 0;
        CashReceived = 0;
        Cart.Clear();
        _stockConfirmed = false;
        _overLimitConfirmed = false;
        ResetSplit();
    }

    // ─── Ödeme / Para Üstü ───────────────────────────────────────────────────

    [ObservableProperty] private decimal _cashReceived;
    /// <summary>
    /// True only when cash is the selected payment. ChangeDue depends on it.
    /// </summary>
    public bool IsCashPayment => SelectedPayment == PaymentMethod.Nakit;

    partial void OnGrandTotalChanged(decimal value) => OnPropertyChanged(nameof(ChangeDue));
    /// <summary>
    /// The cart discount feeds the totals, so any change to it recomputes the whole cart.
    /// </summary>
    partial void OnCartDiscountChanged(decimal value) => Recalculate();
    partial void OnCashReceivedChanged(decimal value) => OnPropertyChanged(nameof(ChangeDue));

    [RelayCommand] private void OpenSaveList()
    {
        if (Cart.Count == 0) { LastSaleInfo = "⚠ Önce sepeti doldurun."; return; }
        SaveListName = ""; SaveListSchool = ""; SaveListClass = "";
        IsSaveListOpen = true;
    }

    [RelayCommand] private void SaveList()
    {
        // An empty name closes nothing and shows no message. The panel simply stays open.
        if (string.IsNullOrWhiteSpace(SaveListName)) return;
        // Only lines with a numeric product id are saved, each with its quantity.
        var lines = Cart.Where(c => int.TryParse(c.Id, out _))
                        .Select(c => (int.Parse(c.Id), c.Qty)).ToList();
        _schoolLists.SaveFromCart(SaveListName.Trim(), SaveListSchool, SaveListClass, lines);
        IsSaveListOpen = false;
        LastSaleInfo = "✓ Okul listesi kaydedildi: " + SaveListName;
    }

    [RelayCommand] private void CancelSaveList() => IsSaveListOpen = false;

    [RelayCommand] private void OpenLoadList()
    {
        SchoolLists.Clear();
        foreach (var l in _schoolLists.GetAll()) SchoolLists.Add(l);
        IsLoadListOpen = true;
    }

    /// <summary>
    /// List items are added to the current cart instead of replacing it. Unavailable items are
    /// still added, but flagged missing and named in the warning.
    /// </summary>
    [RelayCommand] private void LoadList(SchoolListSummary list)
    {
        var missing = new List<string>();
        foreach (var it in _schoolLists.GetItems(list.Id))
        {
            if (!it.IsAvailable) missing.Add(it.ProductName);
            Cart.Add(new CartLineModel
            {
                Id = it.ProductId.ToString(), Name = it.ProductName, IsMissing = !it.IsAvailable,
                Stock = it.Stock, UnitPrice = it.Price, VatRate = it.VatRate,
                IsService = it.IsService, Barcode = it.Barcode, Qty = it.Quantity,
            });
        }
        IsLoadListOpen = false;
        LastSaleInfo = missing.Count > 0
            ? "⚠ Stok yetersiz: " + string.Join(", ", missing) + " — satırları kontrol edin"
            : "✓ " + list.Name + " sepete yüklendi";
    }

    [RelayCommand] private void CancelLoadList() => IsLoadListOpen = false;

    /// <summary>
    /// Change is shown only for cash payments where more than the total was handed over. For
    /// example, 200 received against 150 gives 50. Otherwise it is 0.
    /// </summary>
    public decimal ChangeDue
        => IsCashPayment && CashReceived > GrandTotal
            ? CashReceived - GrandTotal : 0;

    /// <summary>
    /// Goes through AddQuick, so a product already in the cart gets its quantity raised. The
    /// success message then replaces any earlier status.
    /// </summary>
    public void AddFavoriteToCart(ProductRow r)
    {
        AddQuick(r);
        LastSaleInfo = "✓ " + r.Name + " sepete eklendi";
    }
}
