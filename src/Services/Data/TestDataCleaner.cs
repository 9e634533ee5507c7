using System.Linq;
using CybeZa.WPF.Data;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Test verisi kalintilarini veritabanindan ve urun gorsel klasorunden temizler.
/// </summary>
public class TestDataCleaner
{
    private readonly Func<EczaDbContext> _dbFactory;
    public TestDataCleaner(Func<EczaDbContext> factory) => _dbFactory = factory;

    /// <summary>
    /// Veritabaninda urun varsa test verisi yuklenmis kabul edilir.
    /// </summary>
    public bool LooksLikeSeedData()
    {
        using var db = _dbFactory();
        // True for any product at all, real ones included.
        return db.Products.Any();
    }

    public void CleanAll()
    {
        using var db = _dbFactory();
        using var tx = db.Database.BeginTransaction();

        // Önce ürüne/müşteriye bağlı kayıtlar, en son ürünler ve müşteriler.
        var tableNames = new[]
        {
            "invoice_items", "stock_movements", "customer_ledger", "invoices",
            "purchase_items", "purchase_invoices", "school_list_items", "market_products", "needs_list",
            "product_prices", "product_barcodes", "products", "customers",
        };

        // Rows are deleted in array order, dependents before the rows they reference, so foreign
        // keys don't block the deletes.
        foreach (var table in tableNames)
        {
            var sql = "DELETE FROM " + table;
            db.Database.ExecuteSqlRaw(sql);
        }

        foreach (var table in tableNames)
        {
            try
            {
                // With is_called false, the next generated id is 1. Tables without this sequence
                // raise PostgresException, which is skipped.
                db.Database.ExecuteSqlRaw("SELECT setval(pg_get_serial_sequence({0}, 'id'), 1, false)", table);
            }
            catch (Npgsql.PostgresException)
            {
                // Tablo yoksa atla
            }
        }

        // Image files are deleted only after the rows are committed.
        tx.Commit();

        // Urunler DB'den silindigi icin gorsel dosyalari artik hicbir yerde kullanilmiyor.
        DeleteOrphanProductImageFiles();
    }

    /// <summary>
    /// Urun gorsel klasorundeki tum dosyalari siler.
    /// Hatalar yutulur: kilitli/olmayan dosyalar temizligi engellememeli.
    /// </summary>
    private static void DeleteOrphanProductImageFiles()
    {
        try
        {
            var dir = ProductImageStore.ImagesDir;
            // A missing folder means there is nothing to delete.
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir))
            {
                try { File.Delete(file); } catch { /* kilitli/yok: es gec */ }
            }
        }
        catch
        {
            // Dizin okunamadi vb. - yutulur.
        }
    }
}
