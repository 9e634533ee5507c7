using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Ürün (Stok) servisi. Her metod kendi context'ini fabrikadan alır.
/// </summary>
public class ProductService
{
    private readonly Func<EczaDbContext> _factory;

    public ProductService(Func<EczaDbContext> factory) => _factory = factory;

    /// <summary>
    /// <paramref name="secondaryCounts"/> — ürün başına EK barkod sayısı.
    /// N+1 önleme amaçlı toplu sorgudan gelir (GetAll/Search bunu doldurur);
    /// hesaplanmadıysa (null/eksik) 0'dır.
    /// </summary>
    private static ProductRow Map(Product p, IReadOnlyDictionary<int, int>? secondaryCounts = null)
    {
        // Without a current sales price this is 0, because FirstOrDefault returns the double
        // default.
        var sales = p.Prices.Where(pr => pr.IsCurrent == 1 && pr.PriceType == PriceTypes.Sales)
                            .Select(pr => pr.Price).FirstOrDefault();
        // A null dictionary or a missing key gives 0.
        var sec = secondaryCounts != null && secondaryCounts.TryGetValue(p.Id, out var c) ? c : 0;
        return new ProductRow(p.Id, p.Name, p.Barcode, p.Category,
            p.Quantity, (decimal)sales, (decimal)p.VatRate, p.IsService == 1, p.QuickKey,
            p.PosVisible == 1, p.ImagePath, p.IsFavorite == 1, p.MinStock, sec);
    }

    // ── Okuma ─────────────────────────────────────────────────────

    public List<ProductRow> GetAll()
    {
        // Each method opens its own context from the factory and disposes it on return, so
        // entities are not tracked across calls.
        using var db = _factory();
        var list = db.Products.Include(p => p.Prices)
                              .Where(p => p.IsActive == 1)
                              .OrderBy(p => p.Name).ToList();
        // N+1 önleme: ek barkodları tek sorguda gruplandır.
        var secCounts = db.ProductBarcodes.GroupBy(pb => pb.ProductId)
                          .ToDictionary(g => g.Key, g => g.Count());
        return list.Select(p => Map(p, secCounts)).ToList();
    }

    public List<ProductRow> Search(string query, int take = 20)
    {
        query = (query ?? "").Trim();
        // A blank query returns an empty list without opening a context.
        if (query.Length == 0) return new List<ProductRow>();
        using var db = _factory();
        // For example, "abc" becomes "%abc%". A % or _ typed by the user also acts as a wildcard.
        var q = $"%{query}%";

        // EF.Functions.ILike — Postgres'e özel, büyük/küçük harf duyarsız arama.
        // Ek barkod eşleşmeleri alt sorgu olarak ürün sorgusuna gömülür.
        var matched = db.ProductBarcodes
                        .Where(pb => EF.Functions.ILike(pb.Barcode, q))
                        .Select(pb => pb.ProductId);

        var prods = db.Products.Include(p => p.Prices)
                              .Where(p => p.IsActive == 1
                                          && (EF.Functions.ILike(p.Name, q)
                                              || (p.Barcode != null && EF.Functions.ILike(p.Barcode, q))
                                              || matched.Contains(p.Id)))
                              .OrderBy(p => p.Name).Take(take).ToList();
        // N+1 önleme: sonuç ürünlerinin ek barkodlarını tek sorguda say.
        var ids = prods.Select(p => p.Id).ToList();
        // Only the returned products are counted, not every barcode in the table.
        var secCounts = db.ProductBarcodes.Where(pb => ids.Contains(pb.ProductId))
                          .GroupBy(pb => pb.ProductId)
                          .ToDictionary(g => g.Key, g => g.Count());
        return prods.Select(p => Map(p, secCounts)).ToList();
    }

    public ProductRow? FindByBarcode(string barcode)
    {
        barcode = (barcode ?? "").Trim();
        if (barcode.Length == 0) return null;
        using var db = _factory();
        // The primary barcode is checked first. Secondary barcodes are tried only when no active
        // product holds it as primary.
        var p = db.Products.Include(x => x.Prices)
                           .FirstOrDefault(x => x.IsActive == 1 && x.Barcode == barcode);
        if (p == null)
        {
            var pbMatch = db.ProductBarcodes.FirstOrDefault(pb => pb.Barcode == barcode);
            if (pbMatch == null) return null;
            p = db.Products.Include(x => x.Prices)
                           .FirstOrDefault(x => x.IsActive == 1 && x.Id == pbMatch.ProductId);
        }
        // No counts are passed here, so the secondary barcode count in this row is always 0.
        return p == null ? null : Map(p);
    }

    /// <summary>
    /// Yeni ürün ekler. <paramref name="quickKey"/> POS'taki hızlı tuştur
    /// (null = atanmamış).
    /// </summary>
    public int Add(string name, string? barcode, string? category,
                   int quantity, decimal price, decimal vatRate, bool isService,
                   int? quickKey)
    {
        using var db = _factory();
        var p = Add(db, name, barcode, category, quantity, price, vatRate, isService, quickKey);
        db.SaveChanges();
        return p.Id;
    }

    /// <summary>
    /// Aynı işlemin context'i paylaşan versiyonu — çağıran kendi SaveChanges'ini yapar.
    /// </summary>
    internal static Product Add(EczaDbContext db, string name, string? barcode, string? category,
                                int quantity, decimal price, decimal vatRate, bool isService,
                                int? quickKey)
    {
        var p = new Product
        {
            Name = name,
            Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim(),
            Category = category,
            Quantity = quantity,
            VatRate = (double)vatRate,
            IsService = isService ? 1 : 0,
            QuickKey = quickKey,
            IsActive = 1,
            CreatedAt = DateTime.Now.ToString(DateFormats.AppDateTime),
            Prices = { new ProductPrice { PriceType = PriceTypes.Sales, Price = (double)price, IsCurrent = 1 } },
        };
        // Barkod girilmediyse hizmet olmayan ürünler için benzersiz bir barkod üretilir;
        // hizmetler (IsService==1) barkodsuz kalır.
        if (p.Barcode == null && !isService)
            p.Barcode = BarcodeGenerator.Uret(b => FindProductIdByAnyBarcodeInTransaction(db, b).HasValue);
        db.Products.Add(p);
        return p;
    }

    /// <summary>e-Fatura aktarımı: barkodu birincil ya da ek barkod olarak taşıyan aktif ürünün Id'si.</summary>
    public static int? FindIdByBarcode(EczaDbContext db, string? barcode) => FindProductIdByAnyBarcodeInTransaction(db, barcode);

    /// <summary>e-Fatura aktarımı: stoksuz yeni ürün (satış + varsa alış fiyatı, tedarikçi); çağıran kaydeder.</summary>
    public static Product CreateFull(EczaDbContext db, string name, string? barcode, string? category,
        decimal costPrice, decimal salePrice, decimal vat, bool hasExpiry, int? supplierId)
    {
        // CreateFull adds a product with quantity 0, no quick key, and never as a service. A
        // barcode is therefore generated whenever none is given.
        var p = Add(db, name, barcode, category, 0, salePrice, vat, false, null);
        // A cost of 0 or less adds no purchase price row.
        if (costPrice > 0) p.Prices.Add(new ProductPrice { PriceType = PriceTypes.Purchase, Price = (double)costPrice, IsCurrent = 1 });
        p.CompanyId = supplierId;
        return p;
    }

    /// <summary>Barkodu birincil (Products.Barcode) ya da ek (ProductBarcodes) barkod olarak
    /// taşıyan aktif ürünün Id'si; yoksa null. Çağıranın context'iyle çalışır.</summary>
    internal static int? FindProductIdByAnyBarcodeInTransaction(EczaDbContext db, string? barcode)
    {
        barcode = (barcode ?? "").Trim();
        if (barcode.Length == 0) return null;
        // An inactive product's primary barcode is ignored. A secondary match counts only when its
        // product is active; otherwise the result is null.
        var p = db.Products.Where(x => x.IsActive == 1 && x.Barcode == barcode).Select(x => (int?)x.Id).FirstOrDefault();
        if (p.HasValue) return p;
        var pbMatch = db.ProductBarcodes.Where(pb => pb.Barcode == barcode).Select(pb => (int?)pb.ProductId).FirstOrDefault();
        if (!pbMatch.HasValue) return null;
        return db.Products.Where(x => x.IsActive == 1 && x.Id == pbMatch.Value).Select(x => (int?)x.Id).FirstOrDefault();
    }

    /// <summary>Ürünü günceller. <paramref name="quickKey"/> POS hızlı tuşunu
    /// belirler (null = atanmamış).</summary>
    public void Update(int id, string name, string? barcode, string? category,
                       int quantity, decimal price, decimal vatRate, bool isService,
                       int? quickKey)
    {
        using var db = _factory();
        // First throws when the id does not exist. Inactive products are updated too.
        var p = db.Products.Include(x => x.Prices).First(x => x.Id == id);
        p.Name = name;
        // A blank barcode is stored as null. Unlike SaveDetail, no barcode is generated here.
        p.Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();
        p.Category = category;
        p.Quantity = quantity;
        p.VatRate = (double)vatRate;
        p.IsService = isService ? 1 : 0;
        p.QuickKey = quickKey;
        // Only the current sales price is changed. A missing one is created instead.
        var sp = p.Prices.FirstOrDefault(pr => pr.IsCurrent == 1 && pr.PriceType == PriceTypes.Sales);
        if (sp == null)
            p.Prices.Add(new ProductPrice { PriceType = PriceTypes.Sales, Price = (double)price, IsCurrent = 1 });
        else
            sp.Price = (double)price;
        db.SaveChanges();
    }

    /// <summary>Ürün düzenleme ekranı için tüm alanları tek seferde okur (fiyatlar ayrı tablolarda).</summary>
    public ProductDetail? GetDetail(int id)
    {
        using var db = _factory();
        var p = db.Products.Include(x => x.Prices).FirstOrDefault(x => x.Id == id && x.IsActive == 1);
        if (p == null) return null;
        double PriceOf(string type) =>
            p.Prices.Where(pr => pr.IsCurrent == 1 && pr.PriceType == type).Select(pr => pr.Price).FirstOrDefault();
        return new ProductDetail(
            p.Id, p.Name, p.Barcode, p.Category, p.Unit,
            p.Quantity, p.MinStock, p.ShelfLocation,
            (decimal)PriceOf(PriceTypes.Sales), (decimal)PriceOf(PriceTypes.Purchase), (decimal)p.VatRate,
            p.IsService == 1, p.QuickKey, p.PosVisible == 1, p.ImagePath, p.CompanyId, null);
    }

    /// <summary>Ürün düzenleme ekranı için tüm alanları tek seferde kaydeder (tek transaction).
    /// Döndüğü değer: kaydedilen ürünün Id'si — yeni kayıtta yeni oluşan, varolan
    /// güncellemede aynı Id.</summary>
    public int SaveDetail(ProductDetail d)
    {
        using var db = _factory();
        using var tx = db.Database.BeginTransaction();
        // The lock is taken before the barcode generation and the quantity read below, so both run
        // inside this transaction.
        TransactionLock.Acquire(db);

        // Barkod girilmediyse hizmet olmayan ürünler için benzersiz bir barkod üretilir.
        var barcode = string.IsNullOrWhiteSpace(d.Barcode) ? null : d.Barcode.Trim();
        if (barcode == null && !d.IsService)
            barcode = BarcodeGenerator.Uret(b => FindProductIdByAnyBarcodeInTransaction(db, b).HasValue);

        // An Id of 0 marks a product that has not been saved yet.
        bool isNew = d.Id == 0;
        int oldQty = 0;
        Product p;
        if (isNew)
        {
            p = new Product { IsActive = 1, CreatedAt = DateTime.Now.ToString(DateFormats.AppDateTime) };
            db.Products.Add(p);
        }
        else
        {
            p = db.Products.Include(x => x.Prices).First(x => x.Id == d.Id);
            oldQty = p.Quantity;
        }

        // Miktar, yüklendiğinden beri değiştirilmediyse veritabanındaki mevcut miktar korunur.
        int newQty = isNew ? d.Quantity
            : (d.OriginalQuantity is int orig && d.Quantity == orig ? oldQty : d.Quantity);

        p.Name = d.Name;
        p.Barcode = barcode;
        p.Category = d.Category;
        p.Unit = d.Unit;
        // newQty keeps a concurrent change. For example, if the form loaded 10, the user left 10,
        // and stock is now 7 in the database, 7 is kept and no movement is written. If the user
        // typed 12, 12 is stored and a movement of +5 is recorded from 7.
        p.Quantity = newQty;
        p.MinStock = d.MinStock;
        p.ShelfLocation = d.ShelfLocation;
        p.VatRate = (double)d.VatRate;
        p.IsService = d.IsService ? 1 : 0;
        p.QuickKey = d.QuickKey;
        p.PosVisible = d.PosVisible ? 1 : 0;
        p.ImagePath = d.ImagePath;
        p.CompanyId = d.CompanyId;

        void SetPrice(string priceType, decimal value)
        {
            var sp = p.Prices.FirstOrDefault(pr => pr.IsCurrent == 1 && pr.PriceType == priceType);
            if (sp == null)
                p.Prices.Add(new ProductPrice { PriceType = priceType, Price = (double)value, IsCurrent = 1 });
            else
                sp.Price = (double)value;
        }
        SetPrice(PriceTypes.Sales, d.Price);
        var pp = p.Prices.FirstOrDefault(pr => pr.IsCurrent == 1 && pr.PriceType == PriceTypes.Purchase);
        // An existing current purchase price is overwritten even with 0. A new purchase price row
        // is created only when the value is above 0.
        if (pp != null) pp.Price = (double)d.PurchasePrice;
        else if (d.PurchasePrice > 0) SetPrice(PriceTypes.Purchase, d.PurchasePrice);

        // Yeni ürünün Id'si SaveChanges sonrası atanır (StockMovement.ProductId için lazım).
        if (isNew) db.SaveChanges();

        // Miktar değişikliği stok hareketi olarak kaydedilir: artış alım, azalış düzeltme
        // hareketidir. Hizmetler (IsService==1) stok takibi dışıdır, hareket üretilmez.
        if (!d.IsService)
        {
            var now = DateTime.Now.ToString(DateFormats.AppDateTime);
            if (isNew)
            {
                // Only a positive opening quantity produces a Purchase movement. Zero or a
                // negative value is stored on the product without any movement.
                if (d.Quantity > 0)
                {
                    var mt = GetOrCreateMovementType(db, MovementGroups.Purchase, MovementTypeCodes.Purchase, 1);
                    db.StockMovements.Add(new StockMovement
                    {
                        ProductId = p.Id, MovementTypeId = mt.Id,
                        Quantity = d.Quantity, PreviousStock = 0, NewStock = d.Quantity,
                        CreatedAt = now,
                    });
                }
            }
            else if (newQty != oldQty)
            {
                // For example, old 10 and new 7 give diff -3. That is a Correction with direction
                // -1, Quantity 3, PreviousStock 10 and NewStock 7. Quantity is always stored
                // positive, and the direction lives on the movement type.
                var diff = newQty - oldQty;
                var typeName = diff > 0 ? MovementGroups.Purchase : MovementGroups.Correction;
                var typeCode = diff > 0 ? MovementTypeCodes.Purchase : MovementTypeCodes.Correction;
                var direction = diff > 0 ? 1 : -1;
                var mt = GetOrCreateMovementType(db, typeName, typeCode, direction);
                db.StockMovements.Add(new StockMovement
                {
                    ProductId = p.Id, MovementTypeId = mt.Id,
                    Quantity = Math.Abs(diff), PreviousStock = oldQty, NewStock = newQty,
                    CreatedAt = now,
                });
            }
        }

        db.SaveChanges();
        tx.Commit();
        return p.Id;
    }

    /// <summary>Hareket tipini koduna göre bulur; yoksa oluşturup kaydeder.</summary>
    private static MovementType GetOrCreateMovementType(EczaDbContext db, string typeName, string code, int direction)
    {
        // The lookup is by code only. An existing row keeps its own name and direction, whatever
        // is passed here.
        var mt = db.MovementTypes.FirstOrDefault(x => x.Code == code);
        if (mt == null)
        {
            mt = new MovementType { Code = code, Name = typeName, Direction = direction };
            db.MovementTypes.Add(mt);
            // The save happens at once so mt.Id is set before the movement uses it. It also
            // flushes any other pending changes in this context, which in SaveDetail and
            // RegisterWaste stay inside their open transaction.
            db.SaveChanges();
        }
        return mt;
    }

    public void Delete(int id)
    {
        using var db = _factory();
        // This is a soft delete. The row and its prices, barcodes and movements remain, and
        // IsActive == 0 hides it from the reads in this class.
        var p = db.Products.First(x => x.Id == id);
        p.IsActive = 0;
        db.SaveChanges();
    }

    /// <summary>Hiçbir ürünün birincil ya da ek barkoduyla çakışmayan yeni bir barkod üretir.</summary>
    public string GenerateUniqueBarcode() => BarcodeGenerator.Uret(IsBarcodeTakenByAny);

    /// <summary>"Barkodsuz ürünlere benzersiz barkod ata" aracı: barkodu olmayan aktif,
    /// hizmet olmayan ürünlere benzersiz barkod üretir. Döndürür: atanan ürün sayısı.</summary>
    public int EnsureMissingBarcodes()
    {
        using var db = _factory();
        var products = db.Products
            .Where(p => p.IsActive == 1 && p.IsService == 0 && (p.Barcode == null || p.Barcode == ""))
            .ToList();
        foreach (var p in products)
        {
            p.Barcode = BarcodeGenerator.Uret(b => FindProductIdByAnyBarcodeInTransaction(db, b).HasValue);
            db.SaveChanges(); // next uniqueness check must see THIS one as taken
        }
        return products.Count;
    }

    /// <summary>Bir barkodun, <paramref name="excludeProductId"/> dışındaki bir ürünün
    /// (aktif ürünün birincil ya da herhangi bir ek) barkodu olarak kullanılıp
    /// kullanılmadığını denetler.</summary>
    public bool IsBarcodeTaken(string barcode, int excludeProductId)
    {
        barcode = (barcode ?? "").Trim();
        // An empty barcode is never reported as taken and needs no context.
        if (barcode.Length == 0) return false;
        using var db = _factory();
        var primaryTaken = db.Products.Where(p => p.IsActive == 1 && p.Barcode == barcode)
                           .Select(p => (int?)p.Id)
                           .FirstOrDefault();
        // The product's own primary barcode does not count as a conflict.
        if (primaryTaken.HasValue && primaryTaken.Value != excludeProductId) return true;

        var pbTaken = db.ProductBarcodes.Where(pb => pb.Barcode == barcode)
                        .Select(pb => (int?)pb.ProductId)
                        .FirstOrDefault();
        return pbTaken.HasValue && pbTaken.Value != excludeProductId;
    }

    /// <summary>Birincil barkod HARİCİNDE, bir ürüne ait ek barkodların listesi
    /// (ProductsWindow "Ek barkodlar" bölümü).</summary>
    public List<string> GetSecondaryBarcodes(int productId)
    {
        using var db = _factory();
        return db.ProductBarcodes.Where(pb => pb.ProductId == productId)
                 .Select(pb => pb.Barcode)
                 .OrderBy(b => b)
                 .ToList();
    }

    /// <summary>Ek barkod ekler. Barkod zaten başka bir ürüne ait (primary ya da secondary)
    /// ise EKLEMEZ — false döner.</summary>
    public bool AddSecondaryBarcode(int productId, string barcode)
    {
        barcode = (barcode ?? "").Trim();
        if (barcode.Length == 0) return false;
        // The check runs in its own context before the insert below.
        if (IsBarcodeTaken(barcode, productId))
            return false;
        using var db = _factory();
        db.ProductBarcodes.Add(new ProductBarcode
        {
            ProductId = productId,
            Barcode = barcode,
            IsPrimary = 0,
        });
        db.SaveChanges();
        return true;
    }

    /// <summary>Ürünün ek barkodunu siler (yoksa bir şey yapmaz).</summary>
    public void RemoveSecondaryBarcode(int productId, string barcode)
    {
        using var db = _factory();
        var pb = db.ProductBarcodes.FirstOrDefault(x => x.ProductId == productId && x.Barcode == barcode);
        if (pb != null)
        {
            db.ProductBarcodes.Remove(pb);
            db.SaveChanges();
        }
    }

    /// <summary>Toplu işlem: birden fazla ürünün kategorisini tek seferde günceller.</summary>
    public void BulkSetCategory(IEnumerable<int> productIds, string? category)
    {
        using var db = _factory();
        // Duplicate ids collapse in the set. Ids with no matching product are skipped, and
        // inactive products are updated as well.
        var ids = productIds.ToHashSet();
        foreach (var p in db.Products.Where(p => ids.Contains(p.Id)))
            p.Category = category;
        db.SaveChanges();
    }

    /// <summary>Toplu işlem: birden fazla ürünün POS görünürlüğünü tek seferde günceller.</summary>
    public void BulkSetPosVisible(IEnumerable<int> productIds, bool visible)
    {
        using var db = _factory();
        var ids = productIds.ToHashSet();
        foreach (var p in db.Products.Where(p => ids.Contains(p.Id)))
            p.PosVisible = visible ? 1 : 0;
        db.SaveChanges();
    }

    /// <summary>Toplu işlem: birden fazla ürünün favori durumunu tek seferde değiştirir.</summary>
    public void BulkSetFavorite(IEnumerable<int> productIds, bool favorite)
    {
        using var db = _factory();
        var ids = productIds.ToHashSet();
        foreach (var p in db.Products.Where(p => ids.Contains(p.Id)))
            p.IsFavorite = favorite ? 1 : 0;
        db.SaveChanges();
    }

    /// <summary>Stoktan fire kaydı: miktarı düşürür ve alış fiyatını birim fiyat olarak
    /// taşıyan bir fire hareketi yazar; tek transaction.</summary>
    public void RegisterWaste(int productId, int quantity, string note)
    {
        // Both checks run before any context is created.
        if (quantity <= 0) throw new InvalidOperationException("Fire miktarı sıfırdan büyük olmalı.");
        if (string.IsNullOrWhiteSpace(note)) throw new InvalidOperationException("Fire nedeni boş olamaz.");
        using var db = _factory();
        using var tx = db.Database.BeginTransaction();
        TransactionLock.Acquire(db);

        var p = db.Products.Include(x => x.Prices).First(x => x.Id == productId);
        if (p.IsService == 1) throw new InvalidOperationException("Hizmetlerde fire işlemi yapılamaz.");

        var mt = GetOrCreateMovementType(db, MovementGroups.Spoilage, MovementTypeCodes.Spoilage, -1);
        // Without a current purchase price, UnitPrice stays null rather than 0.
        double? unitPrice = p.Prices
            .Where(pr => pr.IsCurrent == 1 && pr.PriceType == PriceTypes.Purchase)
            .Select(pr => (double?)pr.Price)
            .FirstOrDefault();
        var oldQty = p.Quantity;
        // No lower bound applies here. Wasting 5 from a stock of 3 stores -2.
        var newQty = oldQty - quantity;

        db.StockMovements.Add(new StockMovement
        {
            ProductId = p.Id,
            MovementTypeId = mt.Id,
            Quantity = quantity,
            PreviousStock = oldQty,
            NewStock = newQty,
            UnitPrice = unitPrice,
            Notes = note,
            CreatedAt = DateTime.Now.ToString(DateFormats.AppDateTime),
            CreatedBy = Session.StampName,
        });
        p.Quantity = newQty;
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>Kayıtlı kategoriler (ürünlerde geçen, tekil, sıralı).</summary>
    public List<string> GetCategories()
    {
        using var db = _factory();
        var cats = db.Products
            .Where(p => p.IsActive == 1 && p.Category != null && p.Category != "")
            .Select(p => p.Category!)
            .Distinct()
            .ToList();
        // Sorting by the current culture happens in memory, because a culture comparer cannot be
        // translated into SQL.
        return cats.OrderBy(c => c, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>Kategoriler, en çok satılandan en aza sıralı — sol sekme çubuğu ve POS
    /// kategori listesi için. Eşitlikte ürün sayısı, sonra alfabetik sıra belirler.</summary>
    public List<string> GetCategoriesByPopularity()
    {
        using var db = _factory();
        var products = db.Products
            .Where(p => p.IsActive == 1 && p.Category != null && p.Category != "")
            .Select(p => new { p.Id, p.Category })
            .ToList();
        // Each invoice line counts once, whatever its quantity. Products that were never sold get
        // 0 below.
        var countByProduct = db.InvoiceItems
            .Where(i => i.ProductId != null)
            .GroupBy(i => i.ProductId!.Value)
            .Select(g => new { ProductId = g.Key, Count = g.Count() })
            .ToList()
            .ToDictionary(x => x.ProductId, x => x.Count);
        // For example, categories A (sales 5, 2 products) and B (sales 5, 3 products) are ordered
        // B then A. With equal counts, alphabetical order decides.
        return products
            .GroupBy(p => p.Category!)
            .Select(g => new
            {
                Category = g.Key,
                ProductCount = g.Count(),
                SalesCount = g.Sum(p => countByProduct.TryGetValue(p.Id, out var c) ? c : 0),
            })
            .OrderByDescending(x => x.SalesCount)
            .ThenByDescending(x => x.ProductCount)
            .ThenBy(x => x.Category, StringComparer.CurrentCulture)
            .Select(x => x.Category)
            .ToList();
    }

    public void SetPosVisible(int id, bool visible)
    {
        using var db = _factory();
        db.Products.First(p => p.Id == id).PosVisible = visible ? 1 : 0;
        db.SaveChanges();
    }

    public void SetFavorite(int id, bool favorite)
    {
        using var db = _factory();
        db.Products.First(p => p.Id == id).IsFavorite = favorite ? 1 : 0;
        db.SaveChanges();
    }

    /// <summary>IsFavorite==1 olan aktif ürünlerin isme göre sıralı listesi.</summary>
    public List<ProductRow> GetFavorites()
    {
        using var db = _factory();
        // No counts are passed, so every row's secondary barcode count is 0.
        return db.Products.Include(p => p.Prices)
                          .Where(p => p.IsActive == 1 && p.IsFavorite == 1)
                          .OrderBy(p => p.Name)
                          .AsEnumerable()
                          .Select(p => Map(p))
                          .ToList();
    }

    /// <summary>Sadece ürünün güncel satış fiyatını günceller; diğer alanlara dokunmaz.</summary>
    public void UpdateRetailPrice(int productId, decimal newPrice)
    {
        using var db = _factory();
        var p = db.Products.Include(x => x.Prices).First(x => x.Id == productId);
        var sp = p.Prices.FirstOrDefault(pr => pr.IsCurrent == 1 && pr.PriceType == PriceTypes.Sales);
        if (sp == null)
            p.Prices.Add(new ProductPrice { PriceType = PriceTypes.Sales, Price = (double)newPrice, IsCurrent = 1 });
        else
            sp.Price = (double)newPrice;
        db.SaveChanges();
    }

    /// <summary>
    /// Passing 0, the id SaveDetail treats as new, excludes no saved product.
    /// </summary>
    private bool IsBarcodeTakenByAny(string barcode) => IsBarcodeTaken(barcode, 0);
}
