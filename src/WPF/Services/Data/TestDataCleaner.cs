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
        return db.Products.Any();
    }

    public void CleanAll()
    {
        using var db = _dbFactory();
        using var tx = db.Database.BeginTransaction();

        db.Database.ExecuteSqlRaw("DELETE FROM kasa_sales");
        db.Database.ExecuteSqlRaw("DELETE FROM kasa_sale_items");
        db.Database.ExecuteSqlRaw("DELETE FROM kasa_settlements");
        db.Database.ExecuteSqlRaw("DELETE FROM kasa_transactions");

        var tableNames = new[]
        {
            "products", "customers", "delivery_persons",
            "purchases", "product_barcodes",
            "price_history",
            "recipe_items",
            "departments", "currencies", "areas",
            "receipt_sales", "receipt_sale_items", "selection_lists", "checks",
            "work_shifts", "work_orders", "order_items", "sales", "sale_items",
        };

        foreach (var table in tableNames)
        {
            var sql = "DELETE FROM " + table;
            db.Database.ExecuteSqlRaw(sql);
        }

        foreach (var table in tableNames)
        {
            try
            {
                db.Database.ExecuteSqlRaw("SELECT setval(pg_get_serial_sequence({0}, 'id'), 1, false)", table);
            }
            catch (Npgsql.PostgresException)
            {
                // Tablo yoksa atla
            }
        }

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
