/*
 * Reads sale, return and return-cancel invoices from the database, turns them into display rows
 * with cost and margin figures, and builds receipt data from a row and its item lines. Each public
 * query gets a fresh context from the injected factory, disposes it on return, and passes its
 * invoices to Wrap. Wrap loads every item line of those invoices in one query and reloads the
 * shared price lookup. GetItems only loads that lookup if it is still null, so item costs use the
 * lookup from the last Wrap or first GetItems call. BuildReceipt splits the combined payment text
 * that Wrap produces.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services.Printing;
using System.Linq;

namespace CybeZa.WPF.Services.Data;

// Sales history read straight from the entity model.
public class SalesHistoryService
{
    /// <summary>
    /// Every public query calls this once and disposes the context with using, so no context
    /// outlives a call.
    /// </summary>
    private readonly Func<EczaDbContext> _dbFactory;

    // Current retail price per product, used to work out line cost.
    private Dictionary<int, double>? _priceLookup;

    public SalesHistoryService(Func<EczaDbContext> factory) => _dbFactory = factory;

    // formats an ISO date column value for display; unparsable values pass through.
    internal static string DateStamp(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.None,
                          out var d) ? d.ToString(Ui.DateTimeFormat) : s ?? Ui.EmptyCell;

    // Yalnız tarih (fiş başlığı için).
    public static string ToDateOnlyString(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.None,
                          out var d) ? d.ToString(Ui.DateOnlyFormat) : s ?? Ui.EmptyCell;

    /// <summary>
    /// A return with CancelledAt set shows the cancelled-return text; any type not matched here is
    /// shown as its raw stored value.
    /// </summary>
    private static string TypeText(Invoice d) => d.InvoiceType switch
    {
        InvoiceTypes.Satis => Ui.TypeSale,
        InvoiceTypes.Iade => d.CancelledAt != null ? Ui.TypeReturnCancelled : Ui.TypeReturn,
        InvoiceTypes.IadeIptal => Ui.TypeReturnCancel,
        AppConstants.InvoiceTypes.Service => Ui.TypeInvoice,
        _ => d.InvoiceType
    };

    // Highest current purchase price per product.
    private static Dictionary<int, double> LoadPriceLookup(EczaDbContext db) =>
        db.Set<CybeZa.WPF.Data.Entities.ProductPrice>()
            .Where(p => p.PriceType == PriceTypes.Purchase && p.IsCurrent == 1)
            .GroupBy(p => p.ProductId)
            .Select(g => new { Key = g.Key, Price = g.Max(p => p.Price) })
            .ToDictionary(x => x.Key, x => x.Price);

    // most recent invoices, newest first.
    public List<SaleRow> GetSales(int take = 1000)
    {
        using var db = _dbFactory();
        // Take runs after the descending sort, so the default yields the newest 1000 of the three
        // listed types; service invoices are never included.
        var rows = db.Set<Invoice>()
            .Where(d => d.InvoiceType == InvoiceTypes.Satis
                     || d.InvoiceType == InvoiceTypes.Iade
                     || d.InvoiceType == InvoiceTypes.IadeIptal)
            .OrderByDescending(d => d.InvoiceDate)
            .Take(take)
            .ToList();
        return Wrap(db, rows);
    }

    // Date range variant; ISO dates compare lexicographically.
    public List<SaleRow> GetSales(string? fromYmd, string? toYmd)
    {
        using var db = _dbFactory();
        // The upper bound is toYmd with Ui.EndOfDaySuffix appended, while the lower bound is
        // compared as given.
        var rows = db.Set<Invoice>()
            .Where(d => (d.InvoiceType == InvoiceTypes.Satis
                      || d.InvoiceType == InvoiceTypes.Iade
                      || d.InvoiceType == InvoiceTypes.IadeIptal)
                     && string.Compare(d.InvoiceDate, fromYmd) >= 0
                     && string.Compare(d.InvoiceDate, toYmd + Ui.EndOfDaySuffix) <= 0)
            .OrderByDescending(d => d.InvoiceDate)
            .ToList();
        return Wrap(db, rows);
    }

    // every invoice of one customer, newest first.
    public List<SaleRow> GetForCustomer(int customerId)
    {
        using var db = _dbFactory();
        var rows = db.Set<Invoice>()
            .Where(d => (d.InvoiceType == InvoiceTypes.Satis
                      || d.InvoiceType == InvoiceTypes.Iade
                      || d.InvoiceType == InvoiceTypes.IadeIptal)
                     && d.CustomerId == customerId)
            .OrderByDescending(d => d.InvoiceDate)
            .ToList();
        return Wrap(db, rows);
    }

    // ISO date range narrows the customer's full history.
    public List<SaleRow> GetForCustomer(int customerId, string? fromYmd, string? toYmd)
    {
        using var db = _dbFactory();
        // Unlike the date-range sales query, this one excludes invoices with a null InvoiceDate
        // explicitly before comparing.
        var rows = db.Set<Invoice>()
            .Where(d => (d.InvoiceType == InvoiceTypes.Satis
                      || d.InvoiceType == InvoiceTypes.Iade
                      || d.InvoiceType == InvoiceTypes.IadeIptal)
                     && d.CustomerId == customerId
                     && d.InvoiceDate != null
                     && String.Compare(d.InvoiceDate, fromYmd) >= 0
                     && String.Compare(d.InvoiceDate, toYmd + Ui.EndOfDaySuffix) <= 0)
            .OrderByDescending(d => d.InvoiceDate)
            .ToList();
        return Wrap(db, rows);
    }

    // Shared mapping: batch-load the item lines once, then group per invoice
    // (replaces a per-invoice item query — N+1).
    private List<SaleRow> Wrap(EczaDbContext db, List<Invoice> rows)
    {
        // The id list is sent as one Contains filter, so all item lines are fetched in a single
        // query; an empty row list gives no ids, no items and an empty result.
        var ids = rows.Select(d => d.Id).ToList();
        var items = db.Set<InvoiceItem>().Where(i => ids.Contains(i.InvoiceId)).ToList();
        // Cost per invoice is null as soon as one line has no known price.
        _priceLookup = LoadPriceLookup(db);
        // Aggregate starts each invoice at 0.0 and adds unit price times quantity; e.g. lines
        // priced 2.5 × 4 and 3 × 2 give 10 + 6 = 16.
        var costByInvoice = items
            .GroupBy(i => i.InvoiceId)
            .ToDictionary(
                g => g.Key,
                g => g.Aggregate<InvoiceItem, double?>( 0.0, (sum, i) =>
                {
                    double p;
                    // A line without a product or without a lookup price returns null, and since
                    // null plus a number stays null, that invoice's cost remains null for all
                    // later lines.
                    if (!i.ProductId.HasValue || !_priceLookup.TryGetValue(i.ProductId.Value, out p)) return null;
                    return sum + p * i.Quantity;
                })
            );
        return rows.Select(d =>
        {
            // An invoice with no item lines is missing from the dictionary and gets cost 0, so its
            // margin equals its Total; an invoice with an unpriced line gets null cost and null
            // margin.
            var cost = costByInvoice.TryGetValue(d.Id, out var found) ? found : 0.0;
            // The payment text joins both payment types with Ui.PaymentJoiner when a second type
            // exists; BuildReceipt relies on that format to recover the first type.
            return new SaleRow(
                d.Id,
                d.InvoiceNumber ?? d.Id.ToString(),
                DateStamp(d.InvoiceDate),
                TypeText(d),
                d.Payment2Type == null ? (d.PaymentType ?? Ui.EmptyCell) : $"{d.PaymentType}{Ui.PaymentJoiner}{d.Payment2Type}",
                d.Customer ?? Ui.EmptyCell,
                d.UserName ?? Ui.EmptyCell,
                (decimal)d.Total,
                (decimal)d.TaxAmount,
                (decimal)d.Discount,
                (decimal?)cost,
                (decimal?)(cost == null ? (double?)null : (d.Total - cost)),
                d.CreatedBy ?? Ui.EmptyCell,
                d.Payment2Type,
                (decimal)(d.Payment2Amount ?? 0),
                d.CancelledAt != null,
                d.InvoiceType,
                (decimal)d.Paid,
                (decimal)d.ChangeAmount);
        }).ToList();
    }

    // Detail lines for one invoice.
    public List<SaleItemRow> GetItems(int invoiceId)
    {
        using var db = _dbFactory();
        var items = db.Set<InvoiceItem>().Where(i => i.InvoiceId == invoiceId).ToList();
        // The lookup is loaded only when still null, so a previous Wrap or GetItems result is
        // reused instead of re-queried.
        _priceLookup = _priceLookup ?? LoadPriceLookup(db);
        return items.Select(d =>
        {
            double unitCost;
            var lineCost = (double?)null;
            // Line cost is unit cost times quantity, e.g. 4 × 3 = 12, giving a margin of 15 − 12 =
            // 3 on a line total of 15; with no product or no price both stay null.
            if (d.ProductId.HasValue && _priceLookup.TryGetValue(d.ProductId.Value, out unitCost)) lineCost = unitCost * d.Quantity;
            return new SaleItemRow(
                d.Barcode ?? Ui.EmptyCell,
                d.ProductName,
                d.Quantity,
                (decimal)d.UnitPrice,
                (decimal)d.Total,
                (decimal?)lineCost,
                (decimal?)(lineCost == null ? (double?)null : (d.Total - lineCost)),
                (decimal)d.TaxRate,
                (decimal)d.TaxAmount,
                d.ProductId);
        }).ToList();
    }

    // Build the receipt: body lines grouped by tax rate for the VAT
    // breakdown, store header + footer from settings.
    public static CybeZa.WPF.Services.Printing.ReceiptData BuildReceipt(
        SaleRow sale, List<SaleItemRow> items, AppSettings settings, bool isCopy = false)
    {
        // One VAT line per distinct tax rate, in ascending rate order, carrying the summed line
        // totals and tax amounts of that rate.
        var vat = items
            .GroupBy(i => i.TaxRate)
            .OrderBy(g => g.Key)
            .Select(g => new VatLine(g.Key, g.Sum(i => i.LineTotal), g.Sum(i => i.TaxAmount)))
            .ToList();

        var lines = items
            .Select(i => new CybeZa.WPF.Services.Printing.ReceiptLine(i.Product, i.Qty, i.UnitPrice, i.LineTotal))
            .ToList();

        // When a second payment exists, the text is cut at the first joiner to keep only the first
        // type, and the second type and amount go to the receipt separately.
        var payment = sale.Payment2Type != null
            ? sale.Payment.Substring(0, sale.Payment.IndexOf(Ui.PaymentJoiner, StringComparison.Ordinal))
            : sale.Payment;

        // isCopy only adds the Ui.Copy note; all amounts come unchanged from the sale row.
        return new CybeZa.WPF.Services.Printing.ReceiptData(
            settings.StoreName,
            settings.StoreAddress,
            sale.SaleNo,
            sale.Date,
            lines,
            vat,

            sale.Total,
            payment,
            sale.Paid,
            sale.Change,
            Footer: settings.ReceiptFooter,
            Discount: sale.Discount,
            Payment2Type: sale.Payment2Type,
            Payment2Amount: sale.Payment2Amount,
            CopyNote: isCopy ? Ui.Copy : null);
    }
}
