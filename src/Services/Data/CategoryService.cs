using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Ürün kategori listesinin (Settings ▸ Categories) EF Core servisi.
///  - GetAll: aktif ürünlerden kategori bazında ürün sayısı; ürünlerde olup
///    Categories'te olmayan kategoriler Categories'e de yazılır.
///  - Add / Rename / Merge / Delete: kategori yönetimi, ürünlerle tutarlı.
///  - SetPosVisible / SetPosOrder: POS gösterim ayarları.
/// </summary>
public class CategoryService
{
    private readonly Func<EczaDbContext> _factory;

    public CategoryService(Func<EczaDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Tüm kategorileri (ürün sayısı + POS ayarları) alfabetik döndürür.
    /// Aktif ürünlerde olup Categories'te olmayan kategoriler oraya EKLENİR.
    /// </summary>
    public List<CategoryRow> GetAll()
    {
        using var context = _factory();

        // Ürünlerdeki kategorileri (Categories tablosunda olmayanlar dahil)
        // say; eksik olanları otomatik olarak ekle.
        var distinctCounts = context.Products
            .Where(p => p.IsActive == 1
                && p.Category != null
                && p.Category != string.Empty)
            .GroupBy(p => p.Category)
            .Select(g => new { Category = g.Key!, Count = g.Count() })
            .ToList();

        // The whole table is loaded so that names can be compared case-insensitively in memory,
        // whatever the database collation.
        var existing = context.Categories.ToList();

        foreach (var dc in distinctCounts)
        {
            bool exists = existing.Any(c =>
                string.Equals(c.Name, dc.Category, StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                var cat = new Category
                {
                    Name = dc.Category,
                    IsActive = 1,
                    PosVisible = 1
                };
                context.Categories.Add(cat);
                // Adding to the in-memory list too means a second group whose name differs only in
                // case is seen as existing, so only one row is inserted.
                existing.Add(cat);
            }
        }

        // This runs on every call, so reading the list can also insert rows. When nothing was
        // added it saves nothing.
        context.SaveChanges();

        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var dc in distinctCounts)
        {
            counts[dc.Category] = counts.GetValueOrDefault(dc.Category) + dc.Count; // yalnız harf büyüklüğü farklı adlar toplanır
        }

        return existing
            .Select(c =>
            {
                // Categories with no active product still appear, with a count of 0.
                int count = counts.TryGetValue(c.Name, out int n) ? n : 0;
                return new CategoryRow(
                    c.Id,
                    c.Name,
                    count,
                    c.PosVisible == 1,
                    c.PosOrder);
            })
            .OrderBy(c => c.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Yeni kategori ekler. Aynı isim varsa InvalidOperation fırlatır.
    /// DÖNÜŞ: oluşturulan kategorinin Id'si.
    /// </summary>
    public int Add(string name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            throw new InvalidOperationException(Localization.L.T("category.err_empty"));
        }

        using var context = _factory();
        // The case-insensitive duplicate check runs in memory after AsEnumerable. "Ağrı" and
        // "AĞRI" count as the same name only where OrdinalIgnoreCase folds those letters.
        bool exists = context.Categories
            .AsEnumerable()
            .Any(c => string.Equals(c.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (exists)
        {
            throw new InvalidOperationException("\'" + trimmed + "\'" +
                Localization.L.T("category.err_dup_suffix"));
        }

        var category = new Category
        {
            Name = trimmed,
            IsActive = 1,
            PosVisible = 1
        };
        context.Categories.Add(category);
        context.SaveChanges();
        // SaveChanges sonrası category.Id otomatik dolar.
        return category.Id;
    }

    /// <summary>
    /// Kategori adını değiştirir ve o ada sahip tüm ürünlerin Category alanını
    /// yeni adla günceller (ürünler arası bütünlük korunur).
    /// </summary>
    public void Rename(int id, string newName)
    {
        var trimmed = (newName ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            throw new InvalidOperationException(Localization.L.T("category.err_empty"));
        }

        using var context = _factory();
        using IDbContextTransaction transaction = context.Database.BeginTransaction();
        DbTransactionHelper.Prepare(context);

        // First throws when the id does not exist, before any change is made.
        Category target = context.Categories.First(c => c.Id == id);
        // The category's own row is excluded, so changing only the case of its name is allowed.
        bool taken = context.Categories
            .Where(c => c.Id != id)
            .AsEnumerable()
            .Any(c => string.Equals(c.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (taken)
        {
            throw new InvalidOperationException("\'" + trimmed + "\'" + Localization.L.T("category.err_dup_suffix"));
        }

        string oldName = target.Name;
        target.Name = trimmed;

        // Bu ada sahip ürünlerin Category alanını da güncelle.
        IEnumerable<Product> affected = ProductsIn(context, oldName);
        // Product names are matched case-insensitively and inactive products are included, so
        // every product under the old name moves to the new one.
        foreach (Product product in affected.ToList())
        {
            product.Category = trimmed;
        }

        // Renaming the category and its products is saved in one transaction, so a failure leaves
        // neither changed.
        context.SaveChanges();
        transaction.Commit();
    }

    /// <summary>Kategorisi bu ad olan ürünler; GetAll gibi harf büyüklüğüne bakılmaz.</summary>
    private static List<Product> ProductsIn(EczaDbContext context, string name) =>
        context.Products.Where(p => p.Category != null).AsEnumerable()
            .Where(p => string.Equals(p.Category, name, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Kaynak kategoriyi hedef kategoriyle birleştirir: kaynağa ait ürünlerin
    /// Category alanları hedef kategori adına çekilir, kaynak kayıt silinir.
    /// sourceId ve targetId farklı olmalı (aksi halde erken fırlat).
    /// </summary>
    public void Merge(int sourceId, int targetId)
    {
        if (sourceId == targetId)
        {
            throw new InvalidOperationException(Localization.L.T("category.err_same"));
        }

        using var context = _factory();
        using IDbContextTransaction transaction = context.Database.BeginTransaction();
        DbTransactionHelper.Prepare(context);

        Category source = context.Categories.First(c => c.Id == sourceId);
        Category target = context.Categories.First(c => c.Id == targetId);

        // Products are matched on the source name, so any product that already has the target name
        // keeps it.
        var products = ProductsIn(context, source.Name);
        foreach (Product product in products)
        {
            product.Category = target.Name;
        }

        // The source row is removed in the same save as the product updates, so if the save fails
        // the products still point to an existing category.
        context.Categories.Remove(source);

        context.SaveChanges();
        transaction.Commit();
    }

    /// <summary>
    /// Kategoriyi siler. Bu ada sahip ürünlerin Category alanı null'a çekilir.
    /// </summary>
    public void Delete(int id)
    {
        using var context = _factory();
        using IDbContextTransaction transaction = context.Database.BeginTransaction();
        DbTransactionHelper.Prepare(context);

        Category category = context.Categories.First(c => c.Id == id);

        var products = ProductsIn(context, category.Name);
        foreach (Product product in products)
        {
            // Products are not deleted. They become uncategorised, and GetAll will not recreate
            // the category from them.
            product.Category = null;
        }

        context.Categories.Remove(category);

        context.SaveChanges();
        transaction.Commit();
    }

    /// <summary>
    /// POS'ta gösterim için görünürlük ayarını kaydeder.
    /// </summary>
    public void SetPosVisible(int id, bool visible)
    {
        using var context = _factory();
        Category category = context.Categories.First(c => c.Id == id);
        category.PosVisible = visible ? 1 : 0;
        context.SaveChanges();
    }

    /// <summary>
    /// POS'ta gösterim sırası ayarını kaydeder.
    /// </summary>
    public void SetPosOrder(int id, int? order)
    {
        using var context = _factory();
        Category category = context.Categories.First(c => c.Id == id);
        category.PosOrder = order;
        context.SaveChanges();
    }

    /// <summary>
    /// POS için gösterilecek + sıralı kategori ADLARI.
    /// Önce PosVisible=1 ve PosOrder'ı atanmış kategoriler PosOrder'a göre
    /// sıralı gelir; ardından popularityOrder'daki görünür ama PosOrder'ı
    /// olmayan kategoriler o listedeki sırayla sona eklenir.
    /// </summary>
    public List<string> GetPosCategories(List<string> popularityOrder)
    {
        // GetAll may insert missing categories as a side effect.
        List<CategoryRow> all = GetAll();

        HashSet<string> visibleNames = new(
            all.Where(c => c.PosVisible).Select(c => c.Name),
            StringComparer.OrdinalIgnoreCase);

        List<string> posOrdered = all
            .Where(c => c.PosVisible && c.PosOrder.HasValue)
            .OrderBy(c => c.PosOrder!.Value)
            .Select(c => c.Name)
            .ToList();

        HashSet<string> posOrderedSet = new(posOrdered, StringComparer.OrdinalIgnoreCase);

        // Görünür olup PosOrder sırasında yer almayanlar, verilen sırayla.
        List<string> preserved = (popularityOrder ?? new())
            .Where(c => visibleNames.Contains(c) && !posOrderedSet.Contains(c))
            .ToList();

        List<string> combined = new(posOrdered.Count + preserved.Count);
        combined.AddRange(posOrdered);
        combined.AddRange(preserved);
        return combined;
    }
}
