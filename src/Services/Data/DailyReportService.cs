/*
 * Builds a one-day sales summary from invoices whose date string starts with the given day. Sales,
 * returns and return cancellations are loaded separately, and their item rows feed a per-rate VAT
 * table in which returns count negative and cancellations count positive. Payment totals come only
 * from sales, and the cash line is then reduced by the net cash refunded. Customer collections and
 * custom-order deposits are added before everything is packed into a DailyReport.
 */
using CybeZa.WPF.Data;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data
{
    /// <summary>
    /// Verilen günün satış özeti: fatura ve fatura kalemi toplamlarından türetir.
    /// Ödemeler faturadaki ödeme alanlarından, KDV kalem oranlarından hesaplanır.
    /// </summary>
    public class DailyReportService
    {
        /// <summary>
        /// Each call yields a new context, and Get disposes the one it creates.
        /// </summary>
        private readonly Func<EczaDbContext> _factory;
        public DailyReportService(Func<EczaDbContext> factory) => _factory = factory;

        /// <summary>
        /// Rounds to two decimals with halves away from zero, so 2.345 becomes 2.35.
        /// </summary>
        private static decimal Round(decimal d) => decimal.Round(d, 2, MidpointRounding.AwayFromZero);

        public DailyReport Get(string dateYmd)
        {
            using var db = _factory();

            // The date match is a string prefix test, so dateYmd must use the same format as the
            // stored InvoiceDate.
            var sales = db.Invoices.Where(i => i.InvoiceType == InvoiceType.Sales && i.Status == 1 && i.InvoiceDate != null && i.InvoiceDate.StartsWith(dateYmd)).ToList();
            var returns = db.Invoices.Where(i => i.InvoiceType == InvoiceType.Return && i.Status == 1 && i.InvoiceDate != null && i.InvoiceDate.StartsWith(dateYmd)).ToList();
            var returnCancellations = db.Invoices.Where(i => i.InvoiceType == InvoiceType.ReturnCancel && i.Status == 1 && i.InvoiceDate != null && i.InvoiceDate.StartsWith(dateYmd)).ToList();
            var all = sales.Concat(returns).Concat(returnCancellations).ToList();
            var ids = all.Select(f => f.Id).ToList();

            // Rows are ordered by Id so that index i lines up with the discount-adjusted amounts
            // returned for the same list.
            var items = db.InvoiceItems.Where(r => ids.Contains(r.InvoiceId)).ToList()
                              .GroupBy(r => r.InvoiceId).ToDictionary(g => g.Key, g => g.OrderBy(r => r.Id).ToList());
            var vat = new SortedDictionary<decimal, (decimal Net, decimal Tax)>();
            foreach (var f in all)
            {
                // An invoice with no item rows adds nothing to the VAT table.
                if (!items.TryGetValue(f.Id, out var rows)) continue;
                var sign = f.InvoiceType == InvoiceType.Return ? -1m : 1m;
                var eff = DiscountAllocation.EffectiveForItems(
                    rows.Select(r => (Total: Round((decimal)r.Total), Disc: Round((decimal)r.Discount))).ToList(), (decimal)f.Discount);
                for (int i = 0; i < rows.Count; i++)
                {
                    var rate = (decimal)rows[i].TaxRate;
                    var tax = DiscountAllocation.VatOf(eff[i], rate);
                    // For a rate seen for the first time, agg stays at its default of (0, 0).
                    vat.TryGetValue(rate, out var agg);
                    vat[rate] = (agg.Net + sign * eff[i], agg.Tax + sign * tax);
                }
            }
            // Sums are rounded only after accumulation, and the table comes out ordered by rate,
            // lowest first.
            var vatLines = vat.Select(kv => new VatReportLine(kv.Key, Round(kv.Value.Net), Round(kv.Value.Tax))).ToList();

            var payments = sales.SelectMany(f =>
                {
                    var split = f.Payment2Type != null && f.Payment2Amount > 0;
                    // With a second payment, Total 100 and Payment2Amount 30 give 70 to
                    // PaymentType and 30 to Payment2Type.
                    var first = (decimal)(f.Total - (split ? f.Payment2Amount!.Value : 0));
                    return split
                        ? new[] { (Type: f.PaymentType ?? "Bilinmiyor", Amount: first), (Type: f.Payment2Type!, Amount: (decimal)f.Payment2Amount!.Value) }
                        : new[] { (Type: f.PaymentType ?? "Bilinmiyor", Amount: first) };
                })
                .GroupBy(x => x.Type)
                .Select(g => new PaymentBreakdown(g.Key, g.Count(), Round(g.Sum(x => x.Amount))))
                .OrderByDescending(p => p.Amount).ToList();
            // Returns minus cancellations; the result is reported negated.
            var refundTotal = Round((decimal)returns.Sum(f => f.Total) - (decimal)returnCancellations.Sum(f => f.Total));
            var cashRefund = Round(returns.Sum(f => ReturnService.CashRefundPortion(f.PaymentType, f.Payment2Type, f.Payment2Amount, f.Total, f.CustomerId))
                             - returnCancellations.Sum(f => ReturnService.CashRefundPortion(f.PaymentType, f.Payment2Type, f.Payment2Amount, f.Total, f.CustomerId)));
            var cash = payments;
            if (cashRefund != 0)
            {
                // The list is copied so that the change is not applied to payments.
                cash = new List<PaymentBreakdown>(payments);
                var ci = cash.FindIndex(p => p.PaymentType == "Nakit");
                if (ci >= 0) cash[ci] = cash[ci] with { Amount = Round(cash[ci].Amount - cashRefund) };
                else cash.Add(new PaymentBreakdown("Nakit", 0, -cashRefund));
                cash = cash.OrderByDescending(p => p.Amount).ToList();
            }
            var collections = new CustomerLedgerService(_factory).CollectionsOn(dateYmd);
            var deposits = (decimal)db.CustomOrders.Where(c => c.CreatedAt != null && c.CreatedAt.StartsWith(dateYmd) && c.Status != "İptal").Sum(c => c.DepositAmount);
            // Taken from invoice-level TaxAmount, not from the per-rate item sums.
            var netTax = Round((decimal)sales.Sum(f => f.TaxAmount) - (decimal)returns.Sum(f => f.TaxAmount) + (decimal)returnCancellations.Sum(f => f.TaxAmount));
            return new DailyReport(dateYmd, sales.Count, Round((decimal)sales.Sum(f => f.Total)), netTax, vatLines, cash, collections, deposits, -refundTotal);
        }
    }
}
