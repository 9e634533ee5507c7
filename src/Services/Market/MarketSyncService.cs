// ==================================================================
// MarketSyncService.cs — Eczacının ürünlerini Market'e gönderir
// ==================================================================
//
// PUSH — yerel → Market:
//   AKTİF ürünler (IsService=0) + güncel satış fiyatı Market'e yollanır.
//
// Yerel `market_products` tablosu — hangi ürün pazaryerine ne zaman,
// hangi fiyat/stokla gönderildi? UI'daki "Market'te" listesi bu
// tablodan beslenir.
//
//   - RemoveFromMarketAsync  — ürünü vitrinden kaldırır
//   - SyncStocksAsync        — stok senkron
//                              (last pushed stok ≠ gerçek stok olanlar)
//   - GetShowcase            — pazaryerine gönderilmiş ürünlerin
//                              liste DTO'su (UI'a hazır formatlı)
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Market;

/// <summary>
/// Keeps Market and the local market_products table in step. Each call opens its own context from
/// the factory and disposes it.
/// </summary>
public class MarketSyncService
{
    private readonly Func<EczaDbContext> _dbFactory;
    private readonly Func<MarketService?> _marketFactory;

    public MarketSyncService(
        Func<EczaDbContext> dbFactory,
        Func<MarketService?> marketFactory)
    {
        _dbFactory = dbFactory;
        _marketFactory = marketFactory;
    }

    /// <summary>
    /// Tek adımda connection + API client kurar. Factory'lerin hatası
    /// caller'a yayılır.
    /// </summary>
    public static MarketSyncService CreateDefault()
    {
        return new MarketSyncService(
            dbFactory: () => new EczaDbContext(),
            marketFactory: () =>
            {
                // Settings are read again on every factory call, so a changed URL applies at once.
                // A blank URL yields null, which callers report as NotConfigured rather than as an
                // error.
                var s = SettingsService.Load();
                if (string.IsNullOrWhiteSpace(s.MarketUrl))
                    return null;
                return new MarketService(s.MarketUrl, s.MarketApiKey);
            });
    }

    /// <summary>
    /// Pazaryerine gönderilmiş ürünlerin UI tablosu için DTO'ları.
    /// Ürün adına göre sıralı döner.
    /// Yerel DB cold query — main thread'den çağrılmaması tavsiye edilir.
    /// </summary>
    public List<MarketShowcaseRow> GetShowcase()
    {
        using var db = _dbFactory();
        // This is an inner join, so market_products rows whose product no longer exists are left
        // out. Sorting runs in the database; AsEnumerable is needed because GetCurrentPrice runs
        // only in memory.
        return db.MarketProducts
            .Join(db.Products.Include(p => p.Prices),
                  mp => mp.ProductId,
                  p => p.Id,
                  (mp, p) => new { mp, p })
            .OrderBy(x => x.p.Name)
            .AsEnumerable()
            .Select(x => new MarketShowcaseRow(
                ProductId: x.p.Id,
                Name: x.p.Name,
                Price: GetCurrentPrice(x.p),
                Stock: x.p.Quantity,
                PushedAt: x.mp.PushedAt))
            .ToList();
    }

    /// <summary>
    /// Verilen ID kümesindeki ürünleri tek batch'te pazaryerine yükle.
    /// </summary>
    public async Task<MarketPushResult> PushProductsAsync(List<int> productIds)
    {
        var api = _marketFactory();
        if (api == null)
            return new MarketPushResult(MarketSyncStatus.NotConfigured, 0, 0);

        using var db = _dbFactory();
        // Inactive or unknown IDs are dropped without being counted anywhere. Only service
        // products end up in the skipped count.
        var products = db.Products
            .Include(p => p.Prices)
            .Where(p => productIds.Contains(p.Id) && p.IsActive == 1)
            .ToList();

        var skippedService = products.Count(p => p.IsService == 1);
        var toPush = products.Where(p => p.IsService == 0).ToList();
        // Having nothing to send still counts as Ok, so a selection of service products only is
        // not a failure.
        if (toPush.Count == 0)
            return new MarketPushResult(MarketSyncStatus.Ok, 0, skippedService);

        var lines = toPush.Select(p => new MarketPushLine(
            Sku: p.Id.ToString(),
            Barcode: p.Barcode,
            Name: p.Name,
            Category: p.Category,
            Price: GetCurrentPrice(p),
            Stock: p.Quantity,
            Active: true)).ToList();

        // Local rows are written only after the API accepts the batch, so on failure
        // market_products stays unchanged. Pushed is the local count sent, not the count returned
        // by the API.
        var (ok, count, error) = await api.PushProductsAsync(lines);
        if (!ok)
            return new MarketPushResult(MarketSyncStatus.Failed, 0, skippedService, error);

        // Yerel tabloya kaydet
        var now = DateTime.Now.ToString(AppSettings.DateFormat);
        foreach (var p in toPush)
        {
            // Runs one query per product. An existing row is reused and updated; a new row is
            // added only when none is found.
            var mp = db.MarketProducts.FirstOrDefault(x => x.ProductId == p.Id);
            if (mp == null)
            {
                mp = new MarketProduct { ProductId = p.Id };
                db.MarketProducts.Add(mp);
            }
            mp.PushedAt = now;
            // LastPrice is stored as a double, so the decimal price is converted.
            mp.LastPrice = (double)GetCurrentPrice(p);
            mp.LastStock = p.Quantity;
        }
        db.SaveChanges();

        return new MarketPushResult(MarketSyncStatus.Ok, toPush.Count, skippedService);
    }

    /// <summary>
    /// Tek bir ürünü Market vitrininden kaldır — ürün son alanı false
    /// olarak tekrar gönderilir. Yerel `market_products` kaydı silinir —
    /// UI'daki "Market'te" tablosu da o satırı göstermez olur.
    /// </summary>
    public async Task<MarketPushResult> RemoveFromMarketAsync(int productId)
    {
        var api = _marketFactory();
        if (api == null)
            return new MarketPushResult(MarketSyncStatus.NotConfigured, 0, 0);

        using var db = _dbFactory();
        var product = db.Products
            .Include(p => p.Prices)
            .FirstOrDefault(p => p.Id == productId);
        if (product == null)
            return new MarketPushResult(MarketSyncStatus.Failed, 0, 0, "Ürün bulunamadı.");

        // The SKU is the product Id as text, the same as in the push, so the existing listing is
        // addressed. The last argument, false, marks it inactive. Inactive products are accepted
        // here, unlike in PushProductsAsync.
        var line = new MarketPushLine(
            product.Id.ToString(),
            product.Barcode,
            product.Name,
            product.Category,
            GetCurrentPrice(product),
            product.Quantity,
            false);

        var (ok, _, error) = await api.PushProductsAsync(new List<MarketPushLine> { line });
        if (!ok)
            return new MarketPushResult(MarketSyncStatus.Failed, 0, 0, error);

        // Yerel market_products kaydı artık geçerli değil — sil.
        var mp = db.MarketProducts.FirstOrDefault(x => x.ProductId == productId);
        if (mp != null)
        {
            db.MarketProducts.Remove(mp);
            db.SaveChanges();
        }
        return new MarketPushResult(MarketSyncStatus.Ok, 1, 0);
    }

    /// <summary>
    /// Son gönderimden bu yana stok değişmiş ürünlerin stoğunu Market'e
    /// gönderip yerel kaydı güncel tut — toplu ürün push'u yapmadan.
    /// </summary>
    public async Task<MarketStockSyncResult> SyncStocksAsync()
    {
        var api = _marketFactory();
        if (api == null)
            return new MarketStockSyncResult(MarketSyncStatus.NotConfigured, 0);

        using var db = _dbFactory();
        // Selects only rows whose LastStock differs from the current Quantity. Products deleted
        // locally drop out of the join.
        var diverged = db.MarketProducts
            .Join(db.Products,
                  mp => mp.ProductId,
                  p => p.Id,
                  (mp, p) => new { mp, p })
            .Where(x => x.mp.LastStock != x.p.Quantity)
            .ToList();

        var synced = 0;
        var now = DateTime.Now.ToString(AppSettings.DateFormat);
        foreach (var x in diverged)
        {
            // Sends one request per product, in sequence. The first failure stops the loop.
            var (ok, error) = await api.UpdateStockAsync(
                x.p.Id.ToString(), x.p.Quantity);
            if (!ok)
            {
                db.SaveChanges(); // o ana dek gönderilenlerin yerel kaydı korunur
                return new MarketStockSyncResult(MarketSyncStatus.Failed, synced, error);
            }
            x.mp.LastStock = x.p.Quantity;
            x.mp.PushedAt = now;
            synced++;
        }
        if (synced > 0)
            db.SaveChanges();
        return new MarketStockSyncResult(MarketSyncStatus.Ok, synced);
    }

    /// <summary>
    /// Takes the first current selling price. With no such price the result is 0, and that 0 is
    /// sent to Market.
    /// </summary>
    private static decimal GetCurrentPrice(Product p)
    {
        var price = p.Prices
            .Where(x => x.IsCurrent == 1 && x.PriceType == ProductPriceType.Selling)
            .Select(x => x.Price)
            .FirstOrDefault();
        return (decimal)price;
    }
}
