/*
 * Merges two product records into one. Preview runs the merge checks without writing: it loads
 * both products, blocks invalid pairs with a reason, and counts every row that points at the
 * source. Execute runs the same checks again inside one transaction. It then repoints invoice,
 * purchase, needs and school-list rows to the target and carries the source's barcodes over. It
 * also books paired stock movements, fills the target's empty fields, copies the image and
 * deactivates the source before a single save and commit. Each method creates and disposes its own
 * context from the factory.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Aynı ürünün iki kaydı olduğunda bunları tek üründe birleştirir. Geçmiş satışlar,
/// alımlar, ihtiyaç ve liste satırlarındaki referanslar kaynak üründen hedefe
/// aktarılır; kaynak ürün silinmek yerine pasifleştirilerek tüm geçmiş korunur.
/// Barkodlar birleşir; adet kümülatif olarak hedefe eklenir.
/// </summary>
public class ProductMergeService
{
    /// <summary>
    /// Called once per public method, so each Preview or Execute works on its own short-lived
    /// context.
    /// </summary>
    private readonly Func<EczaDbContext> _factory;

    public ProductMergeService(Func<EczaDbContext> factory) => _factory = factory;

    /// <summary>Kaynak → hedef birleştirmesinin etki özeti (DB'ye yazmaz).</summary>
    public MergePreview Preview(int sourceId, int targetId)
    {
        using var db = _factory();
        if (sourceId == targetId)
            return MergePreview.Blocked(sourceId, targetId, "Aynı ürün seçildi.");

        var source = db.Products.FirstOrDefault(p => p.Id == sourceId);
        var target = db.Products.FirstOrDefault(p => p.Id == targetId);
        if (source == null || target == null)
            return MergePreview.Blocked(sourceId, targetId, "Ürün bulunamadı.");
        // IsActive is an integer flag where 1 means active. Execute sets a merged source to 0, so
        // a source that was already merged is blocked here.
        if (source.IsActive != 1 || target.IsActive != 1)
            return MergePreview.Blocked(sourceId, targetId, "Pasif (silinmiş) bir ürün birleştirilemez.");
        if (source.IsService != target.IsService)
            return MergePreview.Blocked(sourceId, targetId, "Hizmet kartı ile stok ürünü birleştirilemez.");

        var warnings = new List<string>();
        // A small tolerance keeps near-equal VAT rates from raising a warning.
        if (Math.Abs(source.VatRate - target.VatRate) > 0.001)
            warnings.Add($"KDV oranı farklı (%{source.VatRate:0.##} ≠ %{target.VatRate:0.##}); hedefin KDV'si korunur.");
        // A null unit counts as "Adet" in the comparison, and a warning needs both units to be
        // non-blank. A source of null and a target of "Kutu" are unequal, but they give no
        // warning.
        if (!string.Equals(source.Unit ?? "Adet", target.Unit ?? "Adet", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(source.Unit) && !string.IsNullOrWhiteSpace(target.Unit))
            warnings.Add($"Birim farklı ({source.Unit} ≠ {target.Unit}); yalnız adetler toplanır, birimler dönüştürülmez.");

        // Lists the source's main barcode first, then its secondary rows, matching what Execute
        // moves in step 2.
        var barcodes = new List<string>();
        if (!string.IsNullOrWhiteSpace(source.Barcode)) barcodes.Add(source.Barcode!);
        barcodes.AddRange(db.ProductBarcodes.Where(b => b.ProductId == sourceId).Select(b => b.Barcode));

        // NewStock is a plain sum, the same value Execute writes: source 5 and target 3 give 8.
        return new MergePreview(
            sourceId,
            targetId,
            source.Name,
            target.Name,
            db.InvoiceItems.Count(i => i.ProductId == sourceId),
            db.PurchaseItems.Count(i => i.ProductId == sourceId),
            db.SchoolListItems.Count(i => i.ProductId == sourceId),
            db.NeedsItems.Count(i => i.ProductId == sourceId),
            source.Quantity,
            target.Quantity,
            source.Quantity + target.Quantity,
            barcodes,
            db.MarketProducts.Any(m => m.ProductId == sourceId),
            warnings,
            null);
    }

    /// <summary>Birleştirmeyi tek transaction'da uygular; özet döner (geri alınamaz).</summary>
    public MergeResult Execute(int sourceId, int targetId)
    {
        using var db = _factory();
        // Everything up to Commit, including the saves inside EnsureMovementType, sits in this
        // transaction. A throw before Commit leaves it uncommitted when it is disposed.
        using var tx = db.Database.BeginTransaction();
        ProductIndexEnsurer.Ensure(db);
        // First throws when an id does not exist, while Preview returns a blocked result instead.
        var source = db.Products.First(p => p.Id == sourceId);
        var target = db.Products.First(p => p.Id == targetId);
        // These checks repeat Preview's rules because Execute does not rely on Preview having been
        // called.
        if (sourceId == targetId || source.IsActive != 1 || target.IsActive != 1 || source.IsService != target.IsService)
            throw new InvalidOperationException("Ürünler birleştirilemez; tekrar deneyin.");
        // Read before any change. Market listings are only reported in the result and are not
        // moved here.
        bool hadMarketListing = db.MarketProducts.Any(m => m.ProductId == sourceId);

        // 1) Fatura, alım, ihtiyaç ve liste kalemlerindeki referansları hedefe aktar.
        int invoiceLines = RetargetInvoiceItems(db, sourceId, targetId);
        int purchaseLines = 0;
        // Changes to tracked entities are only written by the SaveChanges near the end.
        foreach (var pi in db.PurchaseItems.Where(i => i.ProductId == sourceId))
        { pi.ProductId = targetId; purchaseLines++; }
        int needsLines = 0;
        foreach (var n in db.NeedsItems.Where(i => i.ProductId == sourceId))
        { n.ProductId = targetId; needsLines++; }
        int listLines = 0;
        // Loaded into a list first, so rows can be removed while looping.
        var sourceItems = db.SchoolListItems.Where(i => i.ProductId == sourceId).ToList();
        foreach (var li in sourceItems)
        {
            var dup = db.SchoolListItems.FirstOrDefault(x => x.ListId == li.ListId && x.ProductId == targetId);
            // When the target is already on the same list, the quantities are added and the source
            // row is dropped. A list holding source x2 and target x3 ends with target x5.
            // listLines counts both merged and repointed rows.
            if (dup is not null) { dup.Quantity += li.Quantity; db.SchoolListItems.Remove(li); }
            else li.ProductId = targetId;
            listLines++;
        }

        // 2) Barkodlar: kaynak barkodları hedefe ikincil olarak aktar, kaynağın ana barkodunu da ikincil ekle.
        foreach (var b in db.ProductBarcodes.Where(b => b.ProductId == sourceId))
        { b.ProductId = targetId; b.IsPrimary = 0; }
        // The source's main barcode becomes a secondary row of the target. The source's own
        // Barcode field stays as it is.
        if (!string.IsNullOrWhiteSpace(source.Barcode))
            db.ProductBarcodes.Add(new ProductBarcode { ProductId = targetId, Barcode = source.Barcode!, IsPrimary = 0 });

        // 3) Stok: kaynaktan çıkış, hedefe giriş hareketi yaz ve adedi hedefe aktar.
        int stockMoved = source.Quantity;
        // Zero stock writes no movements. Negative stock is still moved: source -2 and target 10
        // leave the target at 8.
        if (stockMoved != 0)
        {
            // Both movements share this timestamp and note.
            var now = DateTime.Now.ToString(DateFormats.AppDateTime);
            var notes = $"Ürün birleştirme: {source.Name} → {target.Name}";
            var outTypeId = EnsureMovementType(db, "MERGE-OUT", "Birleştirme Çıkışı", -1);
            var inTypeId = EnsureMovementType(db, "MERGE-IN", "Birleştirme Girişi", 1);
            // Quantity is stored as a positive count, and the -1 direction comes from the movement
            // type. Both records are built before the quantities change at the end of this block,
            // so PreviousStock holds the values from before the merge.
            db.StockMovements.Add(new StockMovement
            {
                ProductId = sourceId, MovementTypeId = outTypeId, Quantity = stockMoved,
                PreviousStock = source.Quantity, NewStock = 0,
                Notes = notes, CreatedAt = now
            });
            db.StockMovements.Add(new StockMovement
            {
                ProductId = targetId, MovementTypeId = inTypeId, Quantity = stockMoved,
                PreviousStock = target.Quantity, NewStock = target.Quantity + stockMoved,
                Notes = notes, CreatedAt = now
            });
            // Source 5 and target 3 end as target 8 and source 0.
            target.Quantity += stockMoved;
            source.Quantity = 0;
        }

        // 4) Hedefin eksik alanlarını kaynaktan tamamla (kategori/birim/raf/şirket).
        if (string.IsNullOrWhiteSpace(target.Category)) target.Category = source.Category;
        if (string.IsNullOrWhiteSpace(target.Unit)) target.Unit = source.Unit;
        if (string.IsNullOrWhiteSpace(target.ShelfLocation)) target.ShelfLocation = source.ShelfLocation;
        if (target.CompanyId is null) target.CompanyId = source.CompanyId;
        // MinStock is copied only when the target has none and the source has a positive value.
        if (target.MinStock == 0 && source.MinStock > 0) target.MinStock = source.MinStock;

        // Görsel: hedefte görsel yoksa kaynağın görselini kopyala.
        CopyImageIfMissing(source, target);

        // 5) Kaynak pasifleştirilir (kayıt silinmez — eski fişler/liste satırları bozulmaz).
        source.IsActive = 0;
        // Clears the quick key of the deactivated source.
        source.QuickKey = null;
        // One save writes every change above, and the commit then makes it permanent.
        db.SaveChanges();
        tx.Commit();
        return new MergeResult(invoiceLines, purchaseLines, listLines, needsLines, stockMoved, hadMarketListing);
    }

    /// <summary>Fatura kalemlerindeki ürün referanslarını aktarır; aktarılan satır sayısını döner.</summary>
    private static int RetargetInvoiceItems(EczaDbContext db, int sourceId, int targetId)
    {
        int lines = 0;
        foreach (var item in db.InvoiceItems.Where(i => i.ProductId == sourceId))
        { item.ProductId = targetId; lines++; }
        return lines;
    }

    /// <summary>
    /// Finds a movement type by code or creates it. It saves at once so the generated Id exists,
    /// inside the caller's transaction. dir is -1 for out and 1 for in.
    /// </summary>
    private static int EnsureMovementType(EczaDbContext db, string code, string name, int dir)
    {
        var ex = db.MovementTypes.FirstOrDefault(m => m.Code == code);
        if (ex is not null) return ex.Id;
        var mt = new MovementType { Code = code, Name = name, Direction = dir };
        db.MovementTypes.Add(mt);
        db.SaveChanges();
        return mt.Id;
    }

    /// <summary>Hedefin görseli yoksa kaynağın görselini kendi dosyası olarak kopyalar.</summary>
    private static void CopyImageIfMissing(Product source, Product target)
    {
        // Copies only when the target has no image and the source has one.
        if (!string.IsNullOrWhiteSpace(target.ImagePath)
            || string.IsNullOrWhiteSpace(source.ImagePath)) return;
        try
        {
            var src = ProductImageStore.FullPath(source.ImagePath);
            // FullPath can return null, and then nothing is copied.
            if (src is null) return;
            // The file is named after the target id with the source's extension, so target 42 with
            // "7.png" gets "42.png". If that file already exists, File.Copy throws, the catch
            // below absorbs it, and ImagePath stays empty.
            var file = $"{target.Id}{Path.GetExtension(source.ImagePath)}";
            File.Copy(src, Path.Combine(ProductImageStore.ImagesDir, file), overwrite: false);
            target.ImagePath = file;
        }
        catch { /* birleşme görsel kopyasında takılmaz */ }
    }
}

/// <summary>Birleştirme önizlemesi; BlockReason doluysa birleştirme yapılamaz.</summary>
public record MergePreview(int SourceId, int TargetId, string SourceName, string TargetName,
    int SalesLines, int PurchaseLines, int SchoolListLines, int NeedsLines,
    int SourceStock, int TargetStock, int NewStock, List<string> BarcodesToCarry,
    bool SourceListedOnMarket, List<string> Warnings, string? BlockReason)
{
    /// <summary>
    /// Only the ids and the reason carry meaning here. Every count is zero and every list is empty.
    /// </summary>
    public static MergePreview Blocked(int sourceId, int targetId, string reason) =>
        new(sourceId, targetId, "", "", 0, 0, 0, 0, 0, 0, 0, [], false, [], reason);
}

/// <summary>Uygulanan birleştirmenin özeti.</summary>
public record MergeResult(int SalesLines, int PurchaseLines, int SchoolListLines, int NeedsLines,
    int StockMoved, bool SourceWasListedOnMarket);
