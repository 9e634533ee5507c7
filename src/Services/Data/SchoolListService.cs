/*
 * Stores and reads school supply lists built from a cart, each being a header row plus
 * product/quantity item rows. Every method opens its own short-lived context from the injected
 * factory, so no tracked state is shared between calls. GetAll summarises the active lists, and
 * GetItems joins one list's items to live product data to get price, VAT and stock availability.
 * Delete only clears the active flag, so deleted lists drop out of GetAll while their item rows
 * stay in the table.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>Okul listesi CRUD.</summary>
public class SchoolListService
{
    private readonly Func<EczaDbContext> _factory;

    public SchoolListService(Func<EczaDbContext> factory) => _factory = factory;

    public int SaveFromCart(string name, string school, string className, IEnumerable<(int ProductId, int Quantity)> items)
    {
        // If anything throws before Commit, the transaction is disposed uncommitted and neither
        // the header nor any item is kept.
        using var context = _factory();
        using var tx = context.Database.BeginTransaction();
        var list = new SchoolList
        {
            Name = name,
            School = school,
            ClassName = className,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        context.SchoolLists.Add(list);
        // The first save assigns list.Id, which the item rows need as their ListId.
        context.SaveChanges();
        foreach (var (productId, quantity) in items)
            context.SchoolListItems.Add(new SchoolListItem { ListId = list.Id, ProductId = productId, Quantity = quantity });
        context.SaveChanges();
        tx.Commit();
        return list.Id;
    }

    public List<SchoolListSummary> GetAll()
    {
        using var context = _factory();
        // Only active lists are returned, with the highest Id (most recently inserted) first.
        var lists = context.SchoolLists.Where(l => l.IsActive == 1).OrderByDescending(l => l.Id).ToList();
        // Item counts for all lists are grouped in one query; a list with no items has no entry
        // and gets 0 below.
        var itemCounts = context.SchoolListItems.GroupBy(i => i.ListId)
            .Select(g => new { ListId = g.Key, Count = g.Count() })
            .ToDictionary(x => x.ListId, x => x.Count);

        return lists.Select(l => new SchoolListSummary(
            l.Id, l.Name,
            l.School ?? "",
            l.ClassName ?? "",
            itemCounts.TryGetValue(l.Id, out var c) ? c : 0
        )).ToList();
    }

    public List<SchoolListItemRow> GetItems(int listId)
    {
        using var context = _factory();
        var items = context.SchoolListItems.Where(i => i.ListId == listId).ToList();
        var productIds = items.Select(i => i.ProductId).ToList();
        // Products are loaded with their prices in one query and keyed by Id, so items whose
        // product no longer exists simply get no match.
        var products = context.Products.Include(x => x.Prices).Where(x => productIds.Contains(x.Id))
            .ToDictionary(x => x.Id);

        return items.Select(i =>
        {
            products.TryGetValue(i.ProductId, out var p);
            // Uses the first current sales price, or 0 if there is none or the product is missing.
            var price = p is not null ? p.Prices.Where(pr => pr.IsCurrent == 1 && pr.PriceType == PriceTypes.Sales).Select(pr => pr.Price).FirstOrDefault() : 0;
            var isService = p?.IsService == 1;
            // Example: stock 5, requested 3 is in stock; requested 6 is not unless it is a
            // service, which ignores stock.
            var inStock = p is not null && p.IsActive == 1 && (isService || p.Quantity >= i.Quantity);
            return new SchoolListItemRow(
                i.ProductId,
                p?.Name ?? "",
                i.Quantity,
                p?.Quantity ?? 0,
                (decimal)price,
                (decimal)(p?.VatRate ?? 20),
                isService,
                p?.Barcode,
                inStock);
        }).ToList();
    }

    public void Delete(int listId)
    {
        using var context = _factory();
        // First throws if no list has this Id.
        context.SchoolLists.First(l => l.Id == listId).IsActive = 0;
        context.SaveChanges();
    }
}
