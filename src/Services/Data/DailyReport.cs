/*
 * Groups a date's sale count, totals, VAT and payment breakdowns, and collection, deposit and
 * return sums into one positional record.
 */
using System.Collections.Generic;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Record equality compares ByVat and ByPayment as references, so two reports with equal lists that
/// are separate instances are unequal.
/// </summary>
public record DailyReport(
    string Date,
    int SaleCount,
    decimal Total,
    decimal VatTotal,
    IReadOnlyList<VatReportLine> ByVat,
    IReadOnlyList<PaymentBreakdown> ByPayment,
    decimal Collections,
    decimal Deposits,
    decimal Returns);
