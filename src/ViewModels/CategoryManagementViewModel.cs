using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Satırdaki POS-görünür kutucuğu ile POS sıra alanı için view-model; değişiklikler anında yazılır
/// (<see cref="CategoryService.SetPosVisible"/> / <see cref="CategoryService.SetPosOrder"/>).
/// </summary>
public partial class CategoryRowModel : ObservableObject
{
    private readonly CategoryService _svc;
    private bool _suppressPersist;

    public int Id { get; }
    public string Name { get; }
    public int ProductCount { get; }

    public CategoryRowModel(CategoryService svc, CategoryRow row)
    {
        _svc = svc;
        Id = row.Id;
        Name = row.Name;
        ProductCount = row.ProductCount;

        // Persistence is suppressed while the stored values are loaded, so building a row never
        // writes them back.
        _suppressPersist = true;
        PosVisible = row.PosVisible;
        PosOrderText = row.PosOrder?.ToString() ?? "";
        _suppressPersist = false;
    }

    [ObservableProperty] private bool _posVisible;
    [ObservableProperty] private string _posOrderText;

    partial void OnPosVisibleChanged(bool value)
    {
        if (_suppressPersist) return;
        _svc.SetPosVisible(Id, value);
    }

    partial void OnPosOrderTextChanged(string value)
    {
        if (_suppressPersist) return;
        var txt = (value ?? "").Trim();
        // Text that is not a number is ignored and the stored order stays. Empty text clears the
        // order.
        if (txt.Length > 0 && !int.TryParse(txt, out _)) return; // sayı olmayan sıra yazılmaz, kayıtlı sıra kalır
        // For example, " 3 " becomes 3 and "" becomes null.
        int? order = txt.Length > 0 && int.TryParse(txt, out var o) ? o : null;
        _svc.SetPosOrder(Id, order);
    }
}

/// <summary>
/// Kategori yönetimi view-model'i: ekle, yeniden adlandır, birleştir ve iki aşamalı onayla sil;
/// yazımlar <see cref="Services.Data.CategoryService"/> üzerinden yapılır.
/// </summary>
public partial class CategoryManagementViewModel : BaseViewModel
{
    private readonly CategoryService _svc = new(() => new EczaDbContext());

    public ObservableCollection<CategoryRowModel> Rows { get; } = [];

    [ObservableProperty] private string _newCategoryName = "";
    [ObservableProperty] private CategoryRowModel? _selected;
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private int? _deleteArmedId;

    public CategoryManagementViewModel()
    {
        Refresh();
    }

    /// <summary>Kategorileri yeniden yükler; her ekle/yeniden-adlandır/birleştir/sil sonrası çağrılır.</summary>
    [RelayCommand]
    private void Refresh()
    {
        DeleteArmedId = null;   // liste yeniden kurulur → bekleyen silme onayı sıfırlanır
        Rows.Clear();
        foreach (var c in _svc.GetAll())
            Rows.Add(new CategoryRowModel(_svc, c));
        IsEmpty = Rows.Count == 0;
    }

    [RelayCommand]
    private void Add()
    {
        try
        {
            // The name is cleared only when adding succeeds. Errors of type
            // InvalidOperationException are shown in Info, and any other exception propagates.
            _svc.Add(NewCategoryName);
            NewCategoryName = "";
            Info = "✓ Kategori eklendi.";
            Refresh();
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void Rename(CategoryRowModel? row)
    {
        // Hem satır düğmesinden (row parametresi) hem araç çubuğundan (Selected) tetiklenebilir
        row ??= Selected;
        if (row is null) return;
        if (Views.Products.CategoryRenameWindow.Open(row.Id, row.Name))
        {
            Info = "✓ Kategori yeniden adlandırıldı.";
            Refresh();
        }
    }

    [RelayCommand]
    private void Merge(CategoryRowModel? row)
    {
        // Satır düğmesi kaynağı parametre olarak geçirir; araç çubuğundan seçili satır kullanılır.
        row ??= Selected;
        if (row is null) return;
        // The category being merged is left out of its own target list.
        var candidates = Rows.Where(r => r.Id != row.Id)
                             .Select(r => (r.Id, r.Name)).ToList();
        if (candidates.Count == 0) { Info = "Birleştirilecek başka kategori yok."; return; }

        // true = birleştirme uygulandı ⇒ yenile.
        if (Views.Products.CategoryMergeWindow.Open(row.Id, row.Name, row.ProductCount, candidates))
        {
            Info = "✓ Kategoriler birleştirildi.";
            Refresh();
        }
    }

    [RelayCommand]
    private void Delete(CategoryRowModel? row)
    {
        // İki aşamalı onay: ilk tıklama silmeyi kurar (DeleteArmedId), aynı satıra ikinci tıklama siler.
        row ??= Selected;
        if (row is null) return;
        // A click on a different row arms that row instead of deleting, so deletion needs two
        // clicks on the same row.
        if (DeleteArmedId != row.Id)
        {
            DeleteArmedId = row.Id;
            Info = row.ProductCount > 0
                ? $"'{row.Name}' silinecek — {row.ProductCount} ürün kategorisiz kalır. Silmek için tekrar tıklayın."
                : $"'{row.Name}' silinecek. Silmek için tekrar tıklayın.";
            return;
        }
        _svc.Delete(row.Id);
        DeleteArmedId = null;
        Info = $"✓ '{row.Name}' kategorisi silindi.";
        Refresh();
    }
}
