/*
 * Finds active, non-service products whose quantity is below a positive minimum stock and returns
 * them grouped by company, each with a suggested reorder amount. Company details come from one
 * batch query. Both queries use a single context from the factory, which is disposed when the
 * method returns. Groups are sorted by supplier name with the unassigned group last, and items
 * within a group by product name.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Inventory;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Stoğu min eşiğin altında olan ürünleri FİRMA bazında gruplu döndürür.
/// Tedarikçisi atanmamış ürünler "Tedarikçisi Atanmamış" grubunda toplanır.
/// </summary>
public class LowStockReportService
{
    private readonly Func<EczaDbContext> _factory;
    private const string UnassignedLabel = "Tedarikçisi Atanmamış";

    public LowStockReportService(Func<EczaDbContext> factory) => _factory = factory;

    public List<SupplierLowStockGroup> GetGroupedBySupplier()
    {
        using var db = _factory();
        var products = db.Products
            .Where(p => p.IsActive == 1 && p.IsService == 0
                     && p.MinStock > 0 && p.Quantity < p.MinStock)
            .ToList();

        // The distinct ids feed one Contains query, so companies are not looked up once per
        // product.
        var companyIds = products
            .Where(p => p.CompanyId.HasValue)
            .Select(p => p.CompanyId!.Value)
            .Distinct()
            .ToList();

        var companies = db.Companies
            .Where(c => companyIds.Contains(c.Id))
            .ToDictionary(c => c.Id);

        return products
            .GroupBy(p => p.CompanyId)
            .Select(g =>
            {
                // A null key becomes -1, so the lookup misses (unless a company has Id -1). That
                // leaves company null, and the group gets UnassignedLabel with no phone or email.
                companies.TryGetValue(g.Key ?? -1, out var company);

                // The suggested amount is the shortfall, floored at 1: MinStock 10 and Quantity 4
                // give 6.
                var items = g
                    .Select(p => new LowStockItem(
                        p.Id,
                        p.Name,
                        p.Quantity,
                        p.MinStock,
                        Math.Max(1, p.MinStock - p.Quantity)))
                    // ALFABETİK
                    .OrderBy(i => i.Name)
                    .ToList();

                return new SupplierLowStockGroup(
                    g.Key,
                    company?.Name ?? UnassignedLabel,
                    company?.Phone,
                    company?.Email,
                    items);
            })
            // Alfabetik, "Tedarikçisi Atanmamış" en sonda.
            .OrderBy(g => g.SupplierName == UnassignedLabel ? 1 : 0)
            .ThenBy(g => g.SupplierName)
            .ToList();
    }
}
