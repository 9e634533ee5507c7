/*
 * Loads active products with their price rows through a fresh database context, sorts them by name
 * in the query, then builds each StockRow in memory with current purchase and sales prices, stock
 * value and a status label.
 */
using System.Linq;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public record StockRow(int Id, string Name, string Barcode, string Category, string Shelf,
                       int Quantity, int MinStock, decimal Purchase, decimal Retail,
                       decimal Value, string Status, bool PosVisible = true,
                       bool IsFavorite = false);

/// <summary>
/// Stok sayfasinin gosterdigi aktif urunleri, fiyatlari ve durumlariyla okur.
/// </summary>
public class StockService
{
    /// <summary>
    /// Each call creates and disposes its own context from this factory.
    /// </summary>
    private readonly Func<EczaDbContext> _dbFactory;
    public StockService(Func<EczaDbContext> factory) => _dbFactory = factory;

    public List<StockRow> GetAll()
    {
        using var db = _dbFactory();
        return db.Products.Include(p => p.Prices)
                 .Where(p => p.IsActive == 1)
                 .OrderBy(p => p.Name)
                 .ToList()
                 .Select(p =>
                 {
                     // The first ToList ends the database query, so this C# helper runs on the
                     // already loaded Prices collection.
                     double buy = CurrentPrice(p, PriceTypes.Purchase);
                     double sell = CurrentPrice(p, PriceTypes.Sales);
                     // Non-positive quantity wins first: Quantity 0 gives "Tukendi", Quantity 3
                     // with MinStock 5 gives "Az", Quantity 6 gives "Normal".
                     string status = p.Quantity <= 0 ? "Tukendi"
                                   : p.Quantity <= p.MinStock ? "Az"
                                   : "Normal";
                     return new StockRow(p.Id, p.Name, p.Barcode, p.Category, p.ShelfLocation,
                                         p.Quantity, p.MinStock, (decimal)buy, (decimal)sell,
                                         (decimal)(buy * p.Quantity), status,
                                         p.PosVisible == 1, p.IsFavorite == 1);
                 })
                 .ToList();
    }

    /// <summary>
    /// Returns 0 when no current price of that type exists; with several, the first loaded one
    /// wins.
    /// </summary>
    private static double CurrentPrice(Product p, string priceType) =>
        p.Prices.Where(x => x.IsCurrent == 1 && x.PriceType == priceType)
                .Select(x => x.Price)
                .FirstOrDefault();
}
