using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Report source for the Accounting screen. Each report reads the active invoices of one date
/// window together with their lines and computes its figures in memory. Sales returns count
/// negatively.
/// </summary>
public class AccountingReportService
{
    private readonly Func<EczaDbContext> _factory;

    public AccountingReportService(Func<EczaDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35. Plain
    /// decimal.Round would round to even instead.
    /// </summary>
    private static decimal Round(decimal d) => decimal.Round(d, 2, MidpointRounding.AwayFromZero);

    // Highest current consumer price per product.
    private static Dictionary<int, double> GetActiveConsumerPrices(EczaDbContext db)
    {
        // If a product has several current consumer prices, the highest one is used.
        return db.Set<ProductPrice>()
            .Where(p => p.PriceType == AppConstants.PriceTypes.Consumer && p.IsCurrent == 1)
            .GroupBy(p => p.ProductId)
            .Select(g => new { Key = g.Key, Price = g.Max(p => p.Price) })
            .ToDictionary(x => x.Key, x => x.Price);
    }

    // Highest current general price per product.
    private static Dictionary<int, double> GetActiveGeneralPrices(EczaDbContext db)
    {
        return db.Set<ProductPrice>()
            .Where(p => p.PriceType == AppConstants.PriceTypes.General && p.IsCurrent == 1)
            .GroupBy(p => p.ProductId)
            .Select(g => new { Key = g.Key, Price = g.Max(p => p.Price) })
            .ToDictionary(x => x.Key, x => x.Price);
    }

    /// <summary>
    /// Active invoices dated inside the window (sales; with <paramref name="includeService"/> also
    /// returns and service invoices), their lines, the current consumer prices and the products
    /// the lines refer to. The upper bound gets the end-of-day suffix appended.
    /// </summary>
    private static (List<Invoice> Invoices, List<InvoiceItem> Items, Dictionary<int, double> ConsumerPrices, Dictionary<int, Product> Products)
        RunWindowQueries(EczaDbContext db, string from, string to, bool includeService = false)
    {
        // Invoice dates are strings compared ordinally, so a bare upper date would sort before any
        // timestamp on that same day; the suffix keeps the whole last day inside the window.
        var toEnd = string.Concat(to, AppConstants.Dates.EndOfDaySuffix);
        var invoices = db.Invoices
            .Where(i => (i.InvoiceType == AppConstants.InvoiceTypes.Sale
                         || (includeService && (i.InvoiceType == AppConstants.InvoiceTypes.SalesReturn
                                                || i.InvoiceType == InvoiceTypes.IadeIptal
                                                || i.InvoiceType == AppConstants.InvoiceTypes.Service)))
                     && i.Status == 1
                     && i.InvoiceDate != null
                     && i.InvoiceDate.CompareTo(from) >= 0
                     && i.InvoiceDate.CompareTo(toEnd) <= 0)
            .ToList();
        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // An empty id list returns no lines.
        var items = db.InvoiceItems.Where(ii => invoiceIds.Contains(ii.InvoiceId)).ToList();
        var consumerPrices = GetActiveConsumerPrices(db);
        // Lines without a product link are absent from the product map and are treated as service
        // lines.
        var productIds = items.Where(i => i.ProductId.HasValue).Select(i => i.ProductId!.Value).Distinct().ToList();
        var products = db.Products.Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id, p => p);
        return (invoices, items, consumerPrices, products);
    }

    // A line is service-only when its product is a service OR it has no product link at all
    // (labor / fee lines).
    private static bool IsServiceLine(InvoiceItem it, Dictionary<int, Product> productsById)
        => !it.ProductId.HasValue || (productsById.TryGetValue(it.ProductId.Value, out var p) && p.IsService == 1);

    // Cost and profit of a line with the given allocated total. Service lines carry no cost;
    // lines of a product without a current consumer price have no cost basis (untagged).
    private static (decimal Cost, decimal Profit, bool Tagged) SplitCostAndProfit(InvoiceItem it, decimal allocatedTotal,
        Dictionary<int, double> consumerPrices, Dictionary<int, Product> productsById)
    {
        if (IsServiceLine(it, productsById)) return (0m, allocatedTotal, true);
        if (it.ProductId.HasValue && consumerPrices.TryGetValue(it.ProductId.Value, out var cp))
        {
            // The consumer price is used as the unit cost. With price 12.50, quantity 3 and an
            // allocated total of 45.00, cost is 37.50 and profit is 7.50.
            var cost = (decimal)cp * it.Quantity;
            return (cost, allocatedTotal - cost, true);
        }
        // Untagged lines still count toward revenue in the callers but are left out of cost and
        // profit.
        return (0m, 0m, false);
    }

    /// <summary>
    /// Per-line totals after discount allocation for every window invoice, derived from the
    /// `InvoiceItem` rows already in memory.
    /// </summary>
    private static Dictionary<int, decimal> BuildAllocatedTotals(List<Invoice> invoices, List<InvoiceItem> items)
    {
        var result = new Dictionary<int, decimal>();
        // EffectiveForItems returns its totals by position, so the lines are put in a fixed Id
        // order and that same order is used for the write-back below.
        var itemsByInvoice = items.GroupBy(i => i.InvoiceId).ToDictionary(
            g => g.Key, g => g.OrderBy(x => x.Id).ToList());
        foreach (var inv in invoices)
        {
            // An invoice without lines has nowhere to put its header discount, so that discount is
            // left out of every figure.
            if (!itemsByInvoice.TryGetValue(inv.Id, out var its)) continue;
            var allocated = DiscountAllocation.EffectiveForItems(
                its.Select(i => (GrossTotal: Round((decimal)i.Total), ItemDiscount: Round((decimal)i.Discount))).ToList(),
                (decimal)inv.Discount);
            for (var k = 0; k < its.Count; k++)
                result[its[k].Id] = allocated[k];
        }
        return result;
    }

    // Invoice id → -1 for sales returns, +1 for everything else.
    private static Dictionary<int, decimal> BuildSignByInvoice(List<Invoice> invoices)
        => invoices.ToDictionary(i => i.Id,
            i => i.InvoiceType == AppConstants.InvoiceTypes.SalesReturn ? -1m : 1m);

    public AccountingSummary GetSummary(string from, string to)
    {
        using var db = _factory();
        var (invoices, items, consumerPrices, productsById) =
            RunWindowQueries(db, from, to, includeService: true);
        var allocatedTotals = BuildAllocatedTotals(invoices, items);
        var signByInvoiceId = BuildSignByInvoice(invoices);

        decimal revenue = 0, cost = 0, grossProfit = 0, taggedRevenue = 0;
        var skippedLines = 0;
        foreach (var it in items)
        {
            // Every loaded line belongs to a window invoice that has lines, so this lookup always
            // finds an entry.
            var allocated = allocatedTotals[it.Id];
            var sign = signByInvoiceId.TryGetValue(it.InvoiceId, out var s) ? s : 1m;
            revenue += sign * allocated;
            var (lineCost, lineProfit, tagged) = SplitCostAndProfit(it, allocated, consumerPrices, productsById);
            if (tagged)
            {
                cost          += sign * lineCost;
                grossProfit   += sign * lineProfit;
                taggedRevenue += sign * allocated;
            }
            else skippedLines++;
        }

        var totalTax = invoices.Sum(i =>
            (decimal)i.TaxAmount * (signByInvoiceId.TryGetValue(i.Id, out var taxSign) ? taxSign : 1m));
        // GetWaste opens and disposes its own context.
        var wastage = GetWaste(from, to).Sum(w => w.Cost);

        // Margin is measured against the revenue of lines that have a cost basis.
        var marginPercent = taggedRevenue > 0 ? Round(grossProfit / taggedRevenue * 100) : 0m;

        // Net profit is taken from the rounded gross profit, so the two shown figures differ by
        // exactly the expense total.
        var grossProfitR = Round(grossProfit);
        var expenseTotal = new ExpenseService(_factory).GetTotal(from, to);
        var netProfit = Round(grossProfitR - expenseTotal);

        return new AccountingSummary(
            invoices.Count(i => i.InvoiceType == AppConstants.InvoiceTypes.Sale),
            Round(revenue), Round(cost), grossProfitR, marginPercent, Round(totalTax), Round(wastage),
            skippedLines, expenseTotal, netProfit);
    }

    /// <summary>
    /// Top products by allocated revenue over the window. Returns up to `take` rows ordered by
    /// descending Revenue.
    /// </summary>
    public List<TopProductRow> GetTopProducts(string from, string to, int take = 10)
    {
        using var db = _factory();
        var (invoices, items, consumerPrices, productsById) = RunWindowQueries(db, from, to, includeService: true);
        var allocatedTotals = BuildAllocatedTotals(invoices, items);
        var signByInvoice = BuildSignByInvoice(invoices);
        // Only lines of sale invoices add to the sold quantity.
        var nonSaleInvoiceIds = invoices
            .Where(i => i.InvoiceType != AppConstants.InvoiceTypes.Sale)
            .Select(i => i.Id)
            .ToHashSet();

        return items
            .GroupBy(it => new { it.ProductId, it.ProductName })
            .Select(g =>
            {
                decimal revenue = 0, profit = 0;
                var qty = 0;
                var allTagged = true;
                foreach (var it in g)
                {
                    var allocated = allocatedTotals[it.Id];
                    var sign = signByInvoice.TryGetValue(it.InvoiceId, out var s) ? s : 1m;
                    var split = SplitCostAndProfit(it, allocated, consumerPrices, productsById);
                    revenue += sign * allocated;
                    // Returns do not reduce the sold quantity; they only reduce revenue and
                    // profit.
                    if (!nonSaleInvoiceIds.Contains(it.InvoiceId)) qty += it.Quantity;
                    allTagged &= split.Tagged;
                    if (split.Tagged) profit += sign * split.Profit;
                }
                // One untagged line means the product has no complete cost basis.
                if (!allTagged) profit = 0;
                return new TopProductRow(
                    g.Key.ProductId, g.Key.ProductName, qty, Round(revenue), Round(profit), allTagged);
            })
            .OrderByDescending(r => r.Revenue)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Active, in-stock, non-service products that haven't been sold in the window — "dead
    /// stock". Ranked by descending stock value (quantity on-hand × current consumer price,
    /// falling back to the general price, else 0). LastSale is the latest date of any active
    /// sale invoice containing the product.
    /// </summary>
    public List<SlowMoverRow> GetSlowMovers(string from, string to, int take = 20)
    {
        using var db = _factory();
        // Only sales count as movement, so a product that appears only on returns in the window
        // still counts as unsold.
        var (_, items, consumerPrices, _) = RunWindowQueries(db, from, to, includeService: false);
        var movingProducts = items
            .Where(i => i.ProductId.HasValue)
            .Select(i => i.ProductId!.Value)
            .ToHashSet();
        var unsold = db.Products
            .Where(p => p.IsActive == 1 && p.IsService == 0 && p.Quantity > 0)
            .AsEnumerable()
            .Where(p => !movingProducts.Contains(p.Id))
            .ToList();
        var unsoldIds = unsold.Select(p => p.Id).ToHashSet();
        var generalPrices = GetActiveGeneralPrices(db);
        // This query has no date bound, so any sale it finds falls outside the window. A product
        // that has never been sold is left out of the map.
        var lastSaleByProduct = db.InvoiceItems
            .Where(ii => ii.ProductId != null && unsoldIds.Contains(ii.ProductId.Value))
            .Join(db.Invoices.Where(i => i.InvoiceType == AppConstants.InvoiceTypes.Sale && i.Status == 1),
                ii => ii.InvoiceId,
                i => i.Id,
                (ii, i) => new { ii.ProductId, i.InvoiceDate })
            .GroupBy(x => x.ProductId!.Value)
            .Select(g => new { Key = g.Key, LastSale = g.Max(x => x.InvoiceDate) })
            .ToDictionary(x => x.Key, x => x.LastSale);

        return unsold.Select(p =>
            {
                var unitPrice = consumerPrices.TryGetValue(p.Id, out var cp)
                    ? (decimal)cp
                    : generalPrices.TryGetValue(p.Id, out var gp) ? (decimal)gp : 0m;
                // A quantity of 4 at 12.345 gives a value of 49.38.
                var value = Round(p.Quantity * unitPrice);
                // A product with no sale leaves last as null.
                lastSaleByProduct.TryGetValue(p.Id, out var last);
                return new SlowMoverRow(p.Id, p.Name, p.Category, p.Quantity, value, last);
            })
            .OrderByDescending(r => r.StockValue)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Revenue + profit + sold quantity grouped by product `Category` across the window.
    /// Returns ordered by descending Revenue.
    /// </summary>
    public List<CategoryBreakdownRow> GetCategoryBreakdown(string from, string to)
    {
        // Uncategorized products fall into a single "Uncategorized" bucket instead of being
        // dropped.
        using var db = _factory();
        var (invoices, items, consumerPrices, productsById) = RunWindowQueries(db, from, to, includeService: true);
        var allocatedTotals = BuildAllocatedTotals(invoices, items);
        var signByInvoice = BuildSignByInvoice(invoices);
        // Only lines of sale invoices add to the sold quantity.
        var nonSaleInvoiceIds = invoices
            .Where(i => i.InvoiceType != AppConstants.InvoiceTypes.Sale)
            .Select(i => i.Id)
            .ToHashSet();

        return items
            .GroupBy(it =>
            {
                if (it.ProductId.HasValue
                    && productsById.TryGetValue(it.ProductId.Value, out var p)
                    && !string.IsNullOrWhiteSpace(p.Category))
                    return p.Category;
                // Lines with no product, with a product missing from the map, or with a blank
                // category all fall into this bucket.
                return AppConstants.Ui.Uncategorized;
            })
            .Select(g =>
            {
                decimal revenue = 0, profit = 0;
                var qty = 0;
                foreach (var it in g)
                {
                    var allocated = allocatedTotals[it.Id];
                    var sign = signByInvoice.TryGetValue(it.InvoiceId, out var s) ? s : 1m;
                    revenue += sign * allocated;
                    if (!nonSaleInvoiceIds.Contains(it.InvoiceId))
                        qty += it.Quantity;
                    var split = SplitCostAndProfit(it, allocated, consumerPrices, productsById);
                    if (split.Tagged)
                        profit += sign * split.Profit;
                }
                return new CategoryBreakdownRow(
                    g.Key, Round(revenue), Round(profit), qty);
            })
            .OrderByDescending(r => r.Revenue)
            .ToList();
    }

    /// <summary>
    /// Waste stock movements inside the window, newest first. Cost = quantity × the current
    /// consumer price (falling back to the general price when no active consumer price is on
    /// file). When neither price is available, the row shows Cost = 0.
    /// </summary>
    public List<WasteRow> GetWaste(string from, string to)
    {
        using var db = _factory();
        var toEnd = string.Concat(to, AppConstants.Dates.EndOfDaySuffix);
        // Without a waste movement type the result is empty, which makes wastage 0 in the summary.
        var wasteMt = db.MovementTypes.FirstOrDefault(m => m.Code == AppConstants.MovementTypes.Waste);
        if (wasteMt is null) return new List<WasteRow>();

        var movements = db.StockMovements
            .Where(m => m.MovementTypeId == wasteMt.Id
                     && m.CreatedAt != null
                     && m.CreatedAt.CompareTo(from) >= 0
                     && m.CreatedAt.CompareTo(toEnd) <= 0)
            .ToList();

        var productIds = movements.Select(m => m.ProductId).Distinct().ToList();
        var productsById = db.Products.Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id, p => p);
        var consumerPrices = GetActiveConsumerPrices(db);
        var generalPrices = GetActiveGeneralPrices(db);

        return movements
            .Select(m =>
            {
                var name = productsById.TryGetValue(m.ProductId, out var p) ? p.Name : AppConstants.Ui.Unknown;
                var unitPrice = consumerPrices.TryGetValue(m.ProductId, out var cp)
                    ? (decimal)cp
                    : generalPrices.TryGetValue(m.ProductId, out var gp) ? (decimal)gp : 0m;
                var cost = Round(unitPrice * m.Quantity);
                // The date filter above rules out null here. Sorting by these strings is
                // chronological only while all of them share one format.
                return new WasteRow(m.CreatedAt ?? AppConstants.Ui.Unknown, name, m.Quantity, cost, m.Notes, m.ProductId);
            })
            .OrderByDescending(row => row.Date)
            .ToList();
    }

    /// <summary>
    /// Daily revenue + profit across the window. When the window spans at most 4000 days,
    /// every day is present (zero days included) so the chart shows a bar per calendar day.
    /// Date keys are yyyy-MM-dd strings.
    /// </summary>
    public List<DailyPoint> GetDailySeries(string from, string to)
    {
        using var db = _factory();
        var (invoices, items, consumerPrices, productsById) = RunWindowQueries(db, from, to, includeService: true);
        var allocatedTotals = BuildAllocatedTotals(invoices, items);
        var invoiceDateById = invoices.ToDictionary(i => i.Id, i => i.InvoiceDate ?? string.Empty);
        var signByInvoiceId = BuildSignByInvoice(invoices);

        var zeroFill = new Dictionary<string, (decimal Revenue, decimal Profit)>();
        // Parse uses the current culture and throws on text it cannot read.
        var fromDate = DateTime.Parse(from);
        var toDate = DateTime.Parse(to);
        // The cap limits how many empty days are generated. Past 4000 days, only days that have
        // lines appear.
        if ((toDate - fromDate).TotalDays <= 4000)
        {
            // When from is later than to, no empty days are added.
            for (var d = fromDate; d <= toDate; d = d.AddDays(1))
                zeroFill[d.ToString("yyyy-MM-dd")] = (0m, 0m);
        }

        foreach (var it in items)
        {
            if (!invoiceDateById.TryGetValue(it.InvoiceId, out var dateStr)) continue;
            if (string.IsNullOrEmpty(dateStr) || !DateTime.TryParse(dateStr, out var parsed)) continue;
            // Comparing by calendar day keeps every key inside the filled range.
            if (parsed.Date < fromDate.Date || parsed.Date > toDate.Date) continue;
            var key = parsed.ToString("yyyy-MM-dd");
            // A missing key leaves agg at (0, 0).
            zeroFill.TryGetValue(key, out var agg);
            var allocated = allocatedTotals[it.Id];
            var sign = signByInvoiceId.TryGetValue(it.InvoiceId, out var s) ? s : 1m;
            var (_, profit, tagged) = SplitCostAndProfit(it, allocated, consumerPrices, productsById);
            zeroFill[key] = (agg.Revenue + sign * allocated, agg.Profit + (tagged ? sign * profit : 0m));
        }

        // yyyy-MM-dd keys sort chronologically as plain strings.
        return zeroFill
            .OrderBy(kv => kv.Key)
            .Select(kv => new DailyPoint(kv.Key, Round(kv.Value.Revenue), Round(kv.Value.Profit)))
            .ToList();
    }
}
