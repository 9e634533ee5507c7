/*
 * Loads active products with their prices for bulk price editing, filtered by category, by company
 * or not at all, and sorted by name. Each product becomes a candidate that carries its current
 * sales price. Apply writes new sales prices back inside one transaction. Every method opens and
 * disposes its own context, so no tracked entities carry over between calls.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public class BulkPriceService
{
    private readonly Func<EczaDbContext> _contextFactory;

    public BulkPriceService(Func<EczaDbContext> factory)
    {
        _contextFactory = factory;
    }

    public List<BulkPriceCandidate> GetByCategory(string category)
    {
        using var context = _contextFactory();
        // AsEnumerable moves the work into memory after the query, so Project, a plain C# method,
        // runs on products whose Prices were already loaded by Include.
        return context.Products
            .Include(p => p.Prices)
            .Where(p => p.IsActive == 1 && p.Category == category)
            .OrderBy(p => p.Name)
            .AsEnumerable()
            .Select(Project)
            .ToList();
    }

    public List<BulkPriceCandidate> GetByCompany(int companyId)
    {
        using var context = _contextFactory();
        return context.Products
            .Include(p => p.Prices)
            .Where(p => p.IsActive == 1 && p.CompanyId == companyId)
            .OrderBy(p => p.Name)
            .AsEnumerable()
            .Select(Project)
            .ToList();
    }

    public List<BulkPriceCandidate> GetAllActive()
    {
        using var context = _contextFactory();
        return context.Products
            .Include(p => p.Prices)
            .Where(p => p.IsActive == 1)
            .OrderBy(p => p.Name)
            .AsEnumerable()
            .Select(Project)
            .ToList();
    }

    /// <summary>
    /// Her satır için Current fiyatı upsert eder (mevcut Current varsa
    /// günceller, yoksa yeni Current oluşturur).
    /// </summary>
    public int Apply(List<BulkPriceApplyLine> lines)
    {
        // A null or empty list returns 0 before any context is opened.
        if (lines is null || lines.Count == 0) return 0;
        using var context = _contextFactory();
        using var tx = context.Database.BeginTransaction();
        var ids = lines.Select(l => l.ProductId).ToList();
        var products = context.Products.Include(p => p.Prices)
            .Where(p => ids.Contains(p.Id))
            .ToDictionary(p => p.Id);
        var updated = 0;
        foreach (var line in lines)
        {
            // Ids with no matching product are skipped and are not counted.
            if (!products.TryGetValue(line.ProductId, out var product)) continue;
            var current = product.Prices.FirstOrDefault(c => c.IsCurrent == 1 && c.PriceType == ProductConstants.PriceTypeSales);
            if (current is null)
            {
                product.Prices.Add(new ProductPrice
                {
                    PriceType = ProductConstants.PriceTypeSales,
                    Price = (double)line.NewPrice,
                    IsCurrent = 1
                });
            }
            else
            {
                current.Price = (double)line.NewPrice;
            }
            updated++;
        }
        // If SaveChanges throws, the transaction is disposed without Commit, so nothing is kept.
        context.SaveChanges();
        tx.Commit();
        return updated;
    }

    /// <summary>
    /// A product with no current sales price gets 0, because FirstOrDefault returns the default
    /// double.
    /// </summary>
    private static decimal PriceOf(Product p) => (decimal)p.Prices
        .Where(c => c.IsCurrent == 1 && c.PriceType == ProductConstants.PriceTypeSales)
        .Select(c => c.Price)
        .FirstOrDefault();

    private static BulkPriceCandidate Project(Product p) =>
        new(p.Id, p.Name, p.Barcode, p.Category, PriceOf(p));
}

public record CariRow(int Id, string Name, string TaxNumber, string Phone, string Email, bool IsActive);

public record SupplierOption(int Id, string Name);
