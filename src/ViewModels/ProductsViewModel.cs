/*
 * Lists products for a searchable, selectable products screen and exposes commands that act on the
 * selected row through ProductService. Construction starts a background fetch of all products. Any
 * later synchronous Refresh clears and refills Products and marks that background result as stale
 * so it is discarded; Refresh runs on search edits and after the commands that change data.
 * Selection changes raise the computed header and barcode-visibility properties and rebuild the
 * barcode list. Clipboard and market failures are reported through Info instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Diagnostics;
using CybeZa.WPF.Views.Products;
using CybeZa.WPF.Services;

namespace CybeZa.WPF.ViewModels;

public partial class ProductsViewModel : BaseViewModel
{
    public ObservableCollection<ProductRow> Products { get; } = new();
    [ObservableProperty] private ProductRow? _selected;
    /// <summary>
    /// Built with a factory delegate that creates a new EczaDbContext each time it is invoked.
    /// </summary>
    private readonly ProductService _svc = new(() => new CybeZa.WPF.Data.EczaDbContext());
    /// <summary>Barkod + ikinci barkodlar.</summary>
    public ObservableCollection<string> SelectedProductBarcodes { get; } = new();

    /// <summary>Açılış: ürün listesini arka planda hazırlayan görev.</summary>
    internal Task? InitialLoadTask;
    /// <summary>Arka plan yüklemesi henüz tamamlanmamışken senkron Refresh çalışırsa,
    /// eski yüklemenin geç yazması taze sonucu ezmesin diye bayrak set edilir.</summary>
    private bool _syncRefreshRan;

    public ProductsViewModel()
    {
        BeginInitialLoad();
    }

    /// <summary>
    /// Açılış yüklemesini arka planda başlatır; zaten başlatıldıysa bir şey yapmaz.
    /// </summary>
    private void BeginInitialLoad()
    {
        // The constructor is the only caller shown, so the background task starts once per
        // instance.
        if (InitialLoadTask != null) return;
        IsLoading = true;
        InitialLoadTask = LoadInBackgroundAsync();
    }

    private async Task LoadInBackgroundAsync()
    {
        try
        {
            // GetAll runs on a thread-pool thread, and the await resumes on the captured context,
            // which is where Products is modified.
            var data = await Task.Run(() => _svc.GetAll());
            // If Refresh ran first (for example, the user typed a search before loading finished),
            // this older full list would overwrite the newer one, so it is dropped. The flag is
            // never reset.
            if (_syncRefreshRan) return;
            Products.Clear();
            foreach (var p in data) Products.Add(p);
        }
        catch (System.Exception ex)
        {
            CrashReporter.LogNote("Ürün listesi arka plan yüklemesi başarısız: " + ex.Message);
            // On failure the list keeps whatever it already held.
            Info = "⚠ Ürün listesi yüklenemedi — sekmeyi kapatıp yeniden açın.";
        }
        finally
        {
            // Runs on every path, including the stale-result return, so the loading state always
            // ends.
            IsLoading = false;
        }
    }
    [ObservableProperty]
    private string _searchText = "";
    [ObservableProperty]
    private string _info = "";

    /// <summary>Arama metni her değiştiğinde listeyi veritabanından yeniden çeker.</summary>
    partial void OnSearchTextChanged(string value) => Refresh();

    /// <summary>
    /// Seçim değişince toggle etiketleri güncellenir ve o ürünün barkodları yüklenir.
    /// </summary>
    partial void OnSelectedChanged(ProductRow? value)
    {
        OnPropertyChanged(nameof(PosVisibleToggleHeader));
        OnPropertyChanged(nameof(FavoriteToggleHeader));
        OnPropertyChanged(nameof(HasMultipleBarcodes));
        OnPropertyChanged(nameof(HasSingleBarcode));
        // Cleared first, so a null selection or a product with no secondary barcodes leaves the
        // list empty.
        SelectedProductBarcodes.Clear();
        // Only products with secondary barcodes get a list, and the primary barcode goes first
        // when it is present.
        if (value != null && value.SecondaryBarcodeCount > 0)
        {
            if (!string.IsNullOrWhiteSpace(value.Barcode))
                SelectedProductBarcodes.Add(value.Barcode!);
            // A synchronous service query that runs on each selection of such a product.
            foreach (var bc in _svc.GetSecondaryBarcodes(value.Id))
                SelectedProductBarcodes.Add(bc);
        }
    }

    [RelayCommand] private void Refresh()
    {
        // Set before querying, so a background load still in flight discards its result.
        _syncRefreshRan = true;
        Products.Clear();
        // An empty or whitespace search loads everything; otherwise Search is capped at 200 rows.
        var list = string.IsNullOrWhiteSpace(SearchText) ? _svc.GetAll() : _svc.Search(SearchText, 200);
        foreach (var p in list) Products.Add(p);
    }
    [RelayCommand] private void New() { if (ProductCardWindow.Open(null)) Refresh(); }
    [RelayCommand] private void Edit()
    {
        if (Selected == null) return;
        if (ProductCardWindow.Open(Selected.Id)) Refresh();
    }
    [RelayCommand] private void Delete()
    {
        if (Selected == null) return;
        // If Ensure returns false for the DeleteRecords permission, nothing is deleted.
        if (!Permissions.Ensure(Permission.DeleteRecords, "Ürün silme")) return;
        _svc.Delete(Selected.Id);
        Refresh();
    }

    /// <summary>Aramayı temizler, ürünü listede bularak seçer.</summary>
    public void FocusProduct(int id)
    {
        // The generated setter calls OnSearchTextChanged only when the value actually changes, so
        // the explicit Refresh below reloads the list either way.
        SearchText = "";
        Refresh();
        // Becomes null if no row has this id.
        Selected = Products.FirstOrDefault(p => p.Id == id);
    }

    // ─── Toggle komutları ───
    public string PosVisibleToggleHeader => Selected?.PosVisible == true ? "POS Panelinden Gizle" : "POS Panelinde Göster";
    public string FavoriteToggleHeader => Selected?.IsFavorite == true ? "★ Favorilerden Çıkar" : "☆ Favorilere Ekle";
    /// <summary>Bu üründe (barkod + ikinci barkodlar) barkod çok mu? Bağlam menüsünde öğe görünürlüğü için.</summary>
    public bool HasMultipleBarcodes => Selected?.SecondaryBarcodeCount > 0;
    /// <summary>Tersi (bağlam menüsü bindingi için).</summary>
    public bool HasSingleBarcode    => !HasMultipleBarcodes;

    [RelayCommand] private void TogglePosVisible()
    {
        if (Selected == null) return;
        // Writes the negation of the row's current flag, then reloads the rows from the service so
        // the list shows the new value.
        _svc.SetPosVisible(Selected.Id, !Selected.PosVisible);
        Refresh();
    }
    [RelayCommand] private void ToggleFavorite()
    {
        if (Selected == null) return;
        _svc.SetFavorite(Selected.Id, !Selected.IsFavorite);
        Refresh();
    }
    [RelayCommand] private void CopyBarcode()
    {
        if (Selected == null) return;
        // A null barcode copies an empty string.
        try { System.Windows.Clipboard.SetText(Selected.Barcode ?? ""); }
        catch (System.Exception ex) { Info = "✗ " + ex.Message; }
    }
    /// <summary>Sağ tık bağlam menüsündeki bir barkod satırına basılınca o satırın metni panoya.</summary>
    [RelayCommand] private void CopySpecificBarcode(string? barcode)
    {
        try { System.Windows.Clipboard.SetText(barcode ?? ""); }
        catch (System.Exception ex) { Info = "✗ " + ex.Message; }
    }
    [RelayCommand] private void CopyName()
    {
        if (Selected == null) return;
        try { System.Windows.Clipboard.SetText(Selected.Name); }
        catch (System.Exception ex) { Info = "✗ " + ex.Message; }
    }
    [RelayCommand] private void ShowMovements()
    {
        if (Selected == null) return;
        ProductMovementsWindow.Open(Selected.Id, Selected.Name, Selected.Barcode);
    }
    [RelayCommand] private void Waste()
    {
        if (Selected == null) return;
        // Reloads the list only when WasteWindow.Open returns true.
        if (WasteWindow.Open(Selected.Id, Selected.Name, Selected.Quantity)) Refresh();
    }
    /// <summary>Seçili ürünü pazaryeri vitrinine gönderir (Pazaryeri ekranının "Ürün Ekle" yolu).</summary>
    [RelayCommand] private async Task AddToMarketAsync()
    {
        if (Selected == null) return;
        var r = await Services.Market.MarketSyncService.CreateDefault().PushProductsAsync(new List<int> { Selected.Id });
        // An Ok status with zero pushed items shows the message that services are not added to the
        // marketplace.
        Info = r.Status switch
        {
            Services.Market.MarketSyncStatus.Ok => r.Pushed > 0 ? "✓ sytato.market'e eklendi" : "Hizmetler pazaryerine eklenmez",
            Services.Market.MarketSyncStatus.NotConfigured => "Pazaryeri bağlantısı kurulu değil.",
            _ => "✗ " + r.Error,
        };
    }
    [RelayCommand] private void PrintLabel()
    {
        if (Selected == null) return;
        // Stores the id in the shared static PendingLabelProductId, then opens the labels tab
        // through OpenTab if a handler is set.
        ShellNav.PendingLabelProductId = Selected.Id;
        ShellNav.OpenTab?.Invoke("labels", "Etiket Bas");
    }
}
